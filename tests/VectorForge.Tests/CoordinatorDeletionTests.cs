/*
 * Checks how the coordinator reacts when a source .ai disappears: its PDF output and manifest
 * entry are removed, while a file with a similar name and a PDF it did not create stay untouched.
 * It also checks that an output which cannot be deleted gets a record without failing the scan.
 * Each test builds a CoordinatorHarness, starts the coordinator, waits for the first export and
 * then deletes the source.
 */
using System.Diagnostics;
using VectorForge.Services;

namespace VectorForge.Tests;

public class CoordinatorDeletionTests
{
    [Fact]
    public async Task OutputsOfDeletedAiAreRemovedButNotAnotherAisOutput()
    {
        await using var harness = new CoordinatorHarness();
        var ai = harness.WriteAi("a.ai");
        var other = harness.WriteAi("a_1.ai");
        // Backdated 30 hours, past the harness's 24-hour window, so a_1.ai is never exported and
        // the a_1.pdf written below has no manifest entry.
        File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddHours(-30));
        harness.Coordinator.Start();
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        var otherPdf = Path.Combine(harness.Root, "a_1.pdf");
        // Written after the first export, so the coordinator did not create it; it must survive
        // the cleanup of a.ai's outputs.
        File.WriteAllText(otherPdf, "not ours");
        File.Delete(ai);
        // Polls for the PDF to vanish rather than sleeping; Until throws after 30 seconds.
        await CoordinatorHarness.Until(() => !File.Exists(Path.ChangeExtension(ai, ".pdf")));
        Assert.Null(new ManifestStore().Get(ai, ExportKind.Pdf));
        Assert.Equal(1, harness.Count("源 AI 已删除"));
        Assert.Equal("not ours", File.ReadAllText(otherPdf));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public async Task OutputThatCannotBeDeletedDoesNotStopTheFullScan()
    {
        await using var harness = new CoordinatorHarness();
        var ai = harness.WriteAi("a.ai");
        var pdf = Path.ChangeExtension(ai, ".pdf");
        harness.Coordinator.Start();
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        // Locks the PDF so deleting it fails; the finally block unlocks it even when an assertion
        // throws.
        Deletable(pdf, false);
        try
        {
            File.Delete(ai);
            // Stops on either outcome, so a scan failure shows up in the assertion below instead
            // of as a timeout.
            await CoordinatorHarness.Until(() => harness.Count("源 AI 已删除") == 1 || harness.Statuses.Any(status => status.State == "扫描失败，稍后重试"));
            Assert.DoesNotContain(harness.Statuses, status => status.State == "扫描失败，稍后重试");
            // The locked PDF still gets a record, with a reason other than success.
            Assert.Contains(harness.Records, record => record.Path == pdf && record.Reason != "导出成功");
            Assert.Null(new ManifestStore().Get(ai, ExportKind.Pdf));
        }
        finally { Deletable(pdf, true); }
    }

    /// <summary>Read-only on Windows; immutable on Linux, where the tests run as root.</summary>
    static void Deletable(string path, bool deletable)
    {
        // chattr +i needs root; WaitForExit makes sure the flag is applied before the test deletes
        // the source.
        if (OperatingSystem.IsWindows()) File.SetAttributes(path, deletable ? FileAttributes.Normal : FileAttributes.ReadOnly);
        else Process.Start("chattr", [deletable ? "-i" : "+i", path]).WaitForExit();
    }
}

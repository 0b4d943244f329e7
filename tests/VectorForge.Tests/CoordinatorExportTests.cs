/*
 * Drives the PDF job end to end through CoordinatorHarness. A PDF-compatible .ai is exported once
 * beside itself with a manifest entry, and files matching a skip keyword or older than the window
 * are left alone. A damaged output is exported again, and a file still settling is picked up by
 * the pending pass. Results are read from the records and statuses the coordinator raises, polled
 * with Until or FullScans.
 */
using VectorForge.Services;

namespace VectorForge.Tests;

public class CoordinatorExportTests
{
    [Fact]
    public async Task PdfJobExportsAiBesideItOnceWithManifestEntry()
    {
        await using var harness = new CoordinatorHarness();
        var ai = harness.WriteAi("poster.ai");
        var pdf = Path.ChangeExtension(ai, ".pdf");
        harness.Coordinator.Start();
        Assert.True(harness.Coordinator.IsRunning);
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        // The exported PDF must equal the source bytes, which are the PDF text WriteAi builds.
        Assert.Equal(File.ReadAllBytes(ai), File.ReadAllBytes(pdf));
        var entry = new ManifestStore().Get(ai, ExportKind.Pdf)!;
        Assert.Equal([pdf], entry.OutputFiles);
        Assert.Equal(1, entry.ArtboardCount);
        var written = File.GetLastWriteTimeUtc(pdf);
        // Two more full scans must neither add a success record nor rewrite the PDF, as the
        // unchanged write time shows.
        await harness.FullScans();
        Assert.Equal(1, harness.Count("导出成功"));
        Assert.Equal(written, File.GetLastWriteTimeUtc(pdf));
        // No working files carrying the temp marker may remain after the export.
        Assert.Empty(Directory.GetFiles(harness.Root, "*.vectorforge-temp-*"));
    }

    [Fact]
    public async Task SkipKeywordAndOldFilesAreNotExported()
    {
        await using var harness = new CoordinatorHarness(job => job.SkipFileNameKeywords = ["草稿"]);
        var skipped = harness.WriteAi("logo_草稿.ai");
        var old = harness.WriteAi("old.ai");
        // 30 hours old, outside the harness's 24-hour window.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-30));
        harness.Coordinator.Start();
        await harness.FullScans();
        // Some status result must contain the skip text followed by 1.
        Assert.Contains(harness.Statuses, status => status.LastResult.Contains("跳过 1"));
        Assert.False(File.Exists(Path.ChangeExtension(skipped, ".pdf")));
        Assert.False(File.Exists(Path.ChangeExtension(old, ".pdf")));
        // Neither file produces a record of any kind.
        Assert.Empty(harness.Records);
    }

    [Fact]
    public async Task InvalidOutputInManifestIsExportedAgain()
    {
        await using var harness = new CoordinatorHarness();
        var ai = harness.WriteAi("brochure.ai");
        harness.Coordinator.Start();
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        // Overwriting the PDF with text that is not a PDF invalidates the manifest entry, so a
        // later scan exports again and adds a second success record.
        File.WriteAllText(Path.ChangeExtension(ai, ".pdf"), "truncated");
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 2);
        Assert.Equal(File.ReadAllBytes(ai), File.ReadAllBytes(Path.ChangeExtension(ai, ".pdf")));
    }

    [Fact]
    public async Task FileWaitingForStabilityIsExportedByPendingPassBeforeNextFullScan()
    {
        // An hour-long scan interval keeps full scans out of the way, and a 1.5 second stability
        // span holds the new file as pending first.
        await using var harness = new CoordinatorHarness(job => job.ScanIntervalSeconds = 3600, stabilitySeconds: 1.5);
        var ai = harness.WriteAi("settling.ai");
        harness.Coordinator.Start();
        // A Pending count of 1 shows the file was found but held back, so no PDF exists yet.
        await CoordinatorHarness.Until(() => harness.Statuses.Any(status => status.Pending == 1));
        Assert.False(File.Exists(Path.ChangeExtension(ai, ".pdf")));
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        // The success came while the job was in the pending recheck state, not from another full
        // scan.
        Assert.Contains(harness.Statuses, status => status.State == "复查待稳定文件");
    }
}

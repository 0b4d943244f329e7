/*
 * Covers export failures on an .ai that is not PDF-compatible. Three attempts are made, and the
 * third writes a note beside the source and a failure log in the test data directory. After that,
 * no further attempts happen until RetryFailures is called or the file changes, and the attempt
 * count is kept across a restart of the coordinator.
 */
using VectorForge.Services;

namespace VectorForge.Tests;

public class CoordinatorFailureTests
{
    [Fact]
    public async Task ThreeFailedAttemptsWriteNoteAndPauseRetriesUntilRetryOrChange()
    {
        await using var harness = new CoordinatorHarness();
        // The PostScript-header bytes make the export fail with an ILLUSTRATOR_SCRIPT error, as
        // the log check below expects.
        var ai = harness.WriteAi("native.ai", pdfCompatible: false);
        var note = Path.Combine(harness.Root, "native_无法导出稍后重试_PDF.txt");
        harness.Coordinator.Start();
        await CoordinatorHarness.Until(() => harness.Count("三次导出失败") == 1);
        // The first two failures carry the retry-later reason; the third carries the
        // three-failures reason.
        Assert.Equal(2, harness.Count("次导出失败，稍后重试"));
        Assert.Contains("尝试次数：3", File.ReadAllText(note));
        var log = Directory.GetFiles(TestData.DataDirectory, "VectorForge_导出失败_*.txt").Select(File.ReadAllText).Single(text => text.Contains(ai));
        Assert.Contains("ILLUSTRATOR_SCRIPT", log);

        // Three full scans must add no attempts, so the failure record count stays at 3.
        await harness.FullScans(3);
        Assert.Equal(3, harness.Count("导出失败"));

        harness.Coordinator.RetryFailures(ExportKind.Pdf);
        // RetryFailures resumes attempts, so at least one more failure record appears.
        await CoordinatorHarness.Until(() => harness.Count("导出失败") > 3);

        // Rewriting the file as a PDF counts as a change: the export succeeds, the note is removed
        // and no temp entries remain.
        File.WriteAllBytes(ai, CoordinatorHarness.Pdf("now PDF-compatible"));
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        Assert.True(File.Exists(Path.ChangeExtension(ai, ".pdf")));
        Assert.False(File.Exists(note));
        Assert.Empty(Directory.GetFileSystemEntries(harness.Root, "*.vectorforge-temp-*"));
    }

    [Fact]
    public async Task AttemptCountSurvivesRestart()
    {
        string root;
        // Disposing the first harness after one failure pauses its coordinator before the second
        // one starts on the same root.
        await using (var first = new CoordinatorHarness())
        {
            root = first.Root;
            first.WriteAi("broken.ai", pdfCompatible: false);
            first.Coordinator.Start();
            await CoordinatorHarness.Until(() => first.Count("第 1 次导出失败") == 1);
        }
        await using var second = new CoordinatorHarness(job => job.RootPaths = [root]);
        second.Coordinator.Start();
        // Only one retry-later record appears in the second run before the three-failures record,
        // so the attempt from the first run was counted.
        await CoordinatorHarness.Until(() => second.Count("三次导出失败") == 1);
        Assert.Equal(1, second.Count("稍后重试"));
    }
}

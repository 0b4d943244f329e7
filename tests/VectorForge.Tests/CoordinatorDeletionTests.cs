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
        File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddHours(-30));
        harness.Coordinator.Start();
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        var otherPdf = Path.Combine(harness.Root, "a_1.pdf");
        File.WriteAllText(otherPdf, "not ours");
        File.Delete(ai);
        await CoordinatorHarness.Until(() => !File.Exists(Path.ChangeExtension(ai, ".pdf")));
        Assert.Null(new ManifestStore().Get(ai, ExportKind.Pdf));
        Assert.Equal(1, harness.Count("源 AI 已删除"));
        Assert.Equal("not ours", File.ReadAllText(otherPdf));
        Assert.True(File.Exists(other));
    }
}

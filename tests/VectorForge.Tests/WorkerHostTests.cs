using VectorForge.Services;

namespace VectorForge.Tests;

public class WorkerHostTests
{
    [Fact]
    public void ParseResponseReadsOkAndErrLines()
    {
        var id = Guid.NewGuid();
        var ok = WorkerHost.ParseResponse(id, "OK|3|" + Uri.EscapeDataString("C:\\out\\a b|c.pdf"));
        Assert.True(ok.Success);
        Assert.Equal(3, ok.ArtboardCount);
        Assert.Equal(["C:\\out\\a b|c.pdf"], ok.TemporaryOutputs);

        var err = WorkerHost.ParseResponse(id, "ERR|" + Uri.EscapeDataString("Error: 无法打开 | x @12"));
        Assert.False(err.Success);
        Assert.Equal(("ILLUSTRATOR_SCRIPT", "Error: 无法打开 | x @12"), (err.ErrorCode, err.ErrorMessage));
        Assert.Equal(id, err.JobId);
    }

    [Fact]
    public void ReadStageFallsBackToOpeningOnUnknownWord()
    {
        var path = Path.Combine(TestData.DataDirectory, Guid.NewGuid().ToString("N") + ".stage");
        Directory.CreateDirectory(TestData.DataDirectory);
        File.WriteAllText(path, "Exploding\n");
        try { Assert.Equal("Opening", WorkerHost.ReadStage(path)); }
        finally { File.Delete(path); }
    }
}

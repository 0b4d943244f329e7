/*
 * Tests WorkerHost's parsing of worker response lines and stage files, and checks that one
 * WorkerProcessIllustratorExporter reuses a single IllustratorStandIn worker for two exports in a
 * row.
 */
using System.Diagnostics;
using VectorForge.Services;

namespace VectorForge.Tests;

public class WorkerHostTests
{
    [Fact]
    public void ParseResponseReadsOkAndErrLines()
    {
        var id = Guid.NewGuid();
        // The path is URI-escaped so its space and '|' cannot split the pipe-delimited line;
        // OK|3|path gives ArtboardCount 3 and the unescaped path.
        var ok = WorkerHost.ParseResponse(id, "OK|3|" + Uri.EscapeDataString("C:\\out\\a b|c.pdf"));
        Assert.True(ok.Success);
        Assert.Equal(3, ok.ArtboardCount);
        Assert.Equal(["C:\\out\\a b|c.pdf"], ok.TemporaryOutputs);

        // ERR lines get the ILLUSTRATOR_SCRIPT code, the unescaped message and the job ID passed
        // in.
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
        // An unrecognized stage word must read back as Opening.
        File.WriteAllText(path, "Exploding\n");
        try { Assert.Equal("Opening", WorkerHost.ReadStage(path)); }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task OneWorkerServesExportsBackToBack()
    {
        var folder = Directory.CreateTempSubdirectory("vf-worker-").FullName;
        // Worker processes are found by name; those already running before the test are
        // subtracted.
        static int[] Workers() => Process.GetProcessesByName("IllustratorStandIn").Select(process => process.Id).ToArray();
        var before = Workers();
        var served = new List<int>();
        using var exporter = new WorkerProcessIllustratorExporter(new AppLogger(), CoordinatorHarness.StandIn, true);
        foreach (var name in new[] { "a", "b" })
        {
            var source = Path.Combine(folder, name + ".ai");
            File.WriteAllBytes(source, CoordinatorHarness.Pdf(name));
            var request = new ExportRequest { Kind = ExportKind.Pdf, SourcePath = source, WorkingPrefix = Path.Combine(folder, name + ".vectorforge-temp-x"), OwnershipFile = "" };
            var result = await exporter.ExportAsync(request, TimeSpan.FromMinutes(1), CancellationToken.None);
            Assert.True(result.Success, result.ErrorMessage);
            // After each export, the new worker IDs are added, so two equal entries mean the
            // worker started for a also served b.
            served.AddRange(Workers().Except(before));
        }
        Assert.Equal(2, served.Count);
        Assert.Single(served.Distinct());
        // Closes the worker explicitly; the using declaration still disposes the exporter
        // afterward.
        await exporter.CloseAsync();
    }
}

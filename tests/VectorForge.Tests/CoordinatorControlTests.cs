/*
 * Drives the export coordinator end to end through CoordinatorHarness, judging results by counting
 * log messages ("导出成功" for a successful export) and by checking for output files. Two further
 * tests inspect only the generated ExtendScript. The cases are re-export, stopping a job, watching
 * an added folder, presets read from Illustrator with re-export on preset change, JPG script
 * options, and restoring Illustrator state when closing the working copy fails.
 */
using VectorForge.Services;

namespace VectorForge.Tests;

public class CoordinatorControlTests
{
    [Fact]
    public async Task ReexportWritesCurrentOutputAgain()
    {
        await using var harness = new CoordinatorHarness();
        harness.WriteAi("menu.ai");
        harness.Coordinator.Start();
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        harness.Coordinator.Reexport(ExportKind.Pdf);
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 2);
        // After the second success, further full scans must not export again: a re-export writes
        // exactly once more.
        await harness.FullScans();
        Assert.Equal(2, harness.Count("导出成功"));
    }

    [Fact]
    public async Task StoppedJobExportsNothing()
    {
        await using var harness = new CoordinatorHarness();
        harness.Coordinator.Start();
        await harness.FullScans(1);
        harness.Coordinator.StopJob(ExportKind.Pdf);
        Assert.False(harness.Coordinator.IsRunning);
        await CoordinatorHarness.Until(() => harness.Statuses.Any(status => status.State == "已停止"));
        var ai = harness.WriteAi("late.ai");
        harness.Coordinator.RunNow(ExportKind.Pdf);
        // A fixed 2.5 s wait stands in for a condition, since the expected outcome is that nothing
        // appears.
        await Task.Delay(2500);
        Assert.False(File.Exists(Path.ChangeExtension(ai, ".pdf")));
    }

    [Fact]
    public async Task RefreshJobWatchesAddedFolderAndItsChangesWakeAScan()
    {
        await using var harness = new CoordinatorHarness();
        harness.Coordinator.Start();
        await harness.FullScans(1);
        var added = Directory.CreateTempSubdirectory("vf-added-").FullName;
        // ScanIntervalSeconds of 3600 keeps a periodic scan out of the test's time span, so the
        // export of added.ai has to be woken by a change in the newly watched folder.
        lock (harness.Settings) harness.Settings.PdfJob = new() { Kind = ExportKind.Pdf, Enabled = true, RootPaths = [harness.Root, added], ModifiedWithinHours = 24, ScanIntervalSeconds = 3600 };
        var seen = harness.Statuses.Count;
        harness.Coordinator.RefreshJob(ExportKind.Pdf);
        // Waits until a scan starting after the refresh ("扫描中") is followed by "运行中" before the
        // file is written.
        await CoordinatorHarness.Until(() => harness.Statuses.Skip(seen).SkipWhile(status => status.State != "扫描中").Any(status => status.State == "运行中"));
        var ai = harness.WriteAi("added.ai", folder: added);
        await CoordinatorHarness.Until(() => File.Exists(Path.ChangeExtension(ai, ".pdf")));
    }

    [Fact]
    public async Task PresetsComeFromIllustratorAndChangingPresetExportsAgain()
    {
        var presets = Directory.CreateTempSubdirectory("vf-presets-").FullName;
        File.WriteAllText(Path.Combine(presets, "[最小文件大小].joboptions"), "");
        File.WriteAllText(Path.Combine(presets, "Print.joboptions"), "");
        // Set before the harness is built, so the worker started from it sees the preset folder.
        Environment.SetEnvironmentVariable("VECTORFORGE_STANDIN_PRESETS", presets);
        await using var harness = new CoordinatorHarness();
        // Ordinal order puts "Print" before "[最小文件大小]" because 'P' sorts below '['.
        Assert.Equal(["Print", "[最小文件大小]"], (await harness.Coordinator.ReadPdfPresetsAsync()).Order(StringComparer.Ordinal));

        var ai = harness.WriteAi("card.ai");
        harness.Coordinator.Start();
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 1);
        lock (harness.Settings) harness.Settings.PdfJob.PdfPreset = "Print";
        // Changing only the preset must trigger a second export, and the manifest must record the
        // new preset.
        await CoordinatorHarness.Until(() => harness.Count("导出成功") == 2);
        Assert.Equal("Print", new ManifestStore().Get(ai, ExportKind.Pdf)!.PdfPreset);

        lock (harness.Settings) harness.Settings.PdfJob.PdfPreset = "Gone";
        // A preset that is not in the folder must surface as PDF_PRESET_NOT_FOUND.
        await CoordinatorHarness.Until(() => harness.Count("PDF_PRESET_NOT_FOUND") > 0);
    }

    [Fact]
    public void JpgScriptCarriesDpiScalePixelWidthAndQuality()
    {
        var request = new ExportRequest { Kind = ExportKind.Jpg, SourcePath = "a.ai", WorkingPrefix = "a.vectorforge-temp-1", OwnershipFile = "", JpgDpi = 144, JpgQuality = 55, JpgPixelWidth = 2400 };
        var dpi = ExtendScriptBuilder.Build(request);
        Assert.Contains("var exportScale = 200;", dpi);
        Assert.Contains("opts.qualitySetting = 55;", dpi);
        // DPI sizing is the default, so the pixel-width branch is emitted as if (false); setting
        // JpgSizing flips it to if (true).
        Assert.Contains("if (false)", dpi);
        request.JpgSizing = JpgSizingMode.PixelWidth;
        var pixels = ExtendScriptBuilder.Build(request);
        Assert.Contains("if (true)", pixels);
        Assert.Contains("pixelOptions.scaleTypeValue = 2400;", pixels);
        Assert.Contains("55 <= 65 ? ExportForScreensType.SE_JPEG50", pixels);
    }

    [Theory]
    [InlineData(ExportKind.Pdf)]
    [InlineData(ExportKind.Jpg)]
    public void ScriptRestoresIllustratorWhenClosingTheWorkingCopyFails(ExportKind kind)
    {
        // Jint runs the generated script against a minimal fake app whose open() returns a
        // document with a close() that throws.
        var illustrator = new Jint.Engine().Execute("""
            var UserInteractionLevel = { DONTDISPLAYALERTS: "none" }, SaveOptions = {}, ExportType = {};
            function File(path) { this.fsName = path; } function PDFSaveOptions() { } function ExportOptionsJPEG() { }
            var previous = { activate: function () { this.active = true; } };
            var app = { userInteractionLevel: "all", PDFPresetsList: [], documents: [previous], activeDocument: previous,
                open: function () { return { artboards: { length: 1, setActiveArtboardIndex: function () { } }, saveAs: function () { }, exportFile: function () { },
                    close: function () { throw new Error("busy"); } }; } };
            """);
        var result = illustrator.Evaluate(ExtendScriptBuilder.Build(new ExportRequest { Kind = kind, SourcePath = "a.ai", WorkingPrefix = "a.vectorforge-temp-1", OwnershipFile = "" })).ToString();
        // Even with CLOSE_FAILED reported, the script must restore the user interaction level and
        // reactivate the previously active document.
        Assert.StartsWith("ERR|CLOSE_FAILED", result);
        Assert.Equal("all", illustrator.Evaluate("app.userInteractionLevel").ToString());
        Assert.Equal("true", illustrator.Evaluate("previous.active === true").ToString());
    }
}

/*
 * Tests how SettingsService loads its file. An older layout with a single RootPath, days and
 * minutes is converted to RootPaths, hours and seconds. A file that fails to parse is kept as a
 * corrupt copy, and the last-good copy is loaded instead. Every test starts and ends with no
 * settings.json* files in the data directory.
 */
using VectorForge.Services;

namespace VectorForge.Tests;

public sealed class SettingsTests : IDisposable
{
    public SettingsTests() => Clean();
    public void Dispose() => Clean();

    static void Clean()
    {
        // Makes sure the data directory exists before listing it.
        AppPaths.EnsureCreated();
        foreach (var f in Directory.GetFiles(AppPaths.DataDirectory, "settings.json*")) File.Delete(f);
    }

    [Fact]
    public void OldVersionFileMigratesToRootPathsHoursAndSeconds()
    {
        File.WriteAllText(AppPaths.SettingsFile, """{"PdfJob":{"Enabled":true,"RootPath":"D:\\in","ModifiedWithinDays":7,"ScanIntervalMinutes":5},"JpgJob":{"RootPath":"E:\\jpg","ModifiedWithinDays":3,"ScanIntervalMinutes":2}}""");
        var s = new SettingsService().Settings;
        Assert.Equal(["D:\\in"], s.PdfJob.RootPaths);
        // 7 days × 24 = 168 hours and 5 minutes × 60 = 300 seconds.
        Assert.Equal((168, 300), (s.PdfJob.ModifiedWithinHours, s.PdfJob.ScanIntervalSeconds));
        Assert.Equal(["E:\\jpg"], s.JpgJob.RootPaths);
        // 3 × 24 = 72 hours and 2 × 60 = 120 seconds, even though this job has no Enabled field.
        Assert.Equal((72, 120), (s.JpgJob.ModifiedWithinHours, s.JpgJob.ScanIntervalSeconds));
    }

    [Fact]
    public void CorruptFileIsQuarantinedAndLastGoodLoaded()
    {
        // The last-good copy is written first, so it is in place when the corrupt main file is
        // read.
        File.WriteAllText(AppPaths.SettingsFile + ".last-good.json", """{"SettingsRevision":18,"PdfJob":{"RootPaths":["D:\\good"],"ModifiedWithinHours":5,"ScanIntervalSeconds":30}}""");
        File.WriteAllText(AppPaths.SettingsFile, "{ broken");
        var s = new SettingsService().Settings;
        Assert.Equal(["D:\\good"], s.PdfJob.RootPaths);
        Assert.Equal(5, s.PdfJob.ModifiedWithinHours);
        // Exactly one corrupt copy must exist, holding the broken text unchanged.
        var kept = Assert.Single(Directory.GetFiles(AppPaths.DataDirectory, "settings.json.corrupt-*"));
        Assert.Equal("{ broken", File.ReadAllText(kept));
    }
}

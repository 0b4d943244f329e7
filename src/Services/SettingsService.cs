/*
 * Loads, repairs and saves application settings, and mirrors the start-with-Windows choice into
 * the current user's Run registry key. Every write goes to the settings file and a last-good copy.
 * If the main file cannot be loaded, the copy is used next.
 */
using System.IO;
using Microsoft.Win32;

namespace VectorForge.Services;

public sealed class SettingsService
{
    private const string StartupValueName = "VectorForgeIllustratorMonitor";
    private static string BackupFile => AppPaths.SettingsFile + ".last-good.json";

    public AppSettings Settings { get; }

    public SettingsService()
    {
        AppPaths.EnsureCreated();
        // Each backup copy is made only while its file is absent, so later starts keep the first
        // copy.
        if (File.Exists(AppPaths.SettingsFile) && !File.Exists(AppPaths.SettingsFile + ".pre-v18.bak")) File.Copy(AppPaths.SettingsFile, AppPaths.SettingsFile + ".pre-v18.bak");
        if (File.Exists(AppPaths.SettingsFile) && !File.Exists(AppPaths.SettingsFile + ".pre-v17.bak")) File.Copy(AppPaths.SettingsFile, AppPaths.SettingsFile + ".pre-v17.bak");
        if (File.Exists(AppPaths.SettingsFile) && !File.Exists(AppPaths.SettingsFile + ".pre-v7.bak")) File.Copy(AppPaths.SettingsFile, AppPaths.SettingsFile + ".pre-v7.bak");
        if (!AtomicJsonStore.TryLoad<AppSettings>(AppPaths.SettingsFile, out var loaded))
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                // The unreadable file is kept under a name suffixed with local time as
                // yyyyMMdd-HHmmss; copy failures are ignored.
                var quarantine = AppPaths.SettingsFile + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                try { File.Copy(AppPaths.SettingsFile, quarantine, true); } catch { }
            }
            AtomicJsonStore.TryLoad(BackupFile, out loaded);
        }
        Settings = loaded ?? new AppSettings();
        // Settings below revision 18, including fresh defaults, are forced to Shared session mode
        // before being stamped 18.
        if (Settings.SettingsRevision < 18) { Settings.SessionMode = IllustratorSessionMode.Shared; Settings.SettingsRevision = 18; }
        Settings.Normalize();
        // Writes back at once, so a repaired or defaulted load replaces both files.
        SaveFiles(Settings);
    }

    public void Save()
    {
        Settings.Normalize();
        SaveFiles(Settings);
        ApplyStartupSetting(Settings.StartWithWindows);
    }

    public void Commit(AppSettings updated)
    {
        updated.SettingsRevision = 18;
        updated.Normalize();
        SaveFiles(updated);
        ApplyStartupSetting(updated.StartWithWindows);
        // Only these fields are copied into the live instance, under its lock, so holders of
        // Settings keep the same object.
        lock (Settings)
        {
            Settings.PdfJob = updated.PdfJob; Settings.JpgJob = updated.JpgJob;
            Settings.StartWithWindows = updated.StartWithWindows; Settings.SessionMode = updated.SessionMode; Settings.SettingsRevision = 18;
        }
    }
    private static void SaveFiles(AppSettings settings)
    {
        AtomicJsonStore.Save(AppPaths.SettingsFile, settings);
        AtomicJsonStore.Save(BackupFile, settings);
    }

    private static void ApplyStartupSetting(bool enabled)
    {
        // A custom data directory in the environment leaves the Run key untouched.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VECTORFORGE_DATA_DIR"))) return;
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        if (enabled)
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("无法获得 EXE 路径。");
            // The path is quoted so an install path with spaces still launches.
            key.SetValue(StartupValueName, "\"" + exe + "\"");
        }
        else key.DeleteValue(StartupValueName, false);
    }
}

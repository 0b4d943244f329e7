/*
 * Starts the process either as a headless worker or as the single interactive instance. With a
 * --worker argument it runs WorkerHost and exits with its code, or with 2 after an emergency
 * failure write; otherwise it exits with 3 if another same-named process or the named mutex
 * exists, then shows the main window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using VectorForge.Services;

namespace VectorForge;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field so the owned mutex stays referenced while the UI runs.
    /// </summary>
    private Mutex? _singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--worker", StringComparer.OrdinalIgnoreCase))
        {
            // Explicit mode means no window closing ends the worker before Shutdown(exitCode).
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int exitCode;
            try
            {
                exitCode = WorkerHost.Run();
            }
            catch (Exception ex)
            {
                WorkerHost.WriteEmergencyFailure(ex);
                exitCode = 2;
            }
            Shutdown(exitCode);
            return;
        }

        var currentProcess = Process.GetCurrentProcess();
        var duplicates = Process
            .GetProcessesByName(currentProcess.ProcessName)
            .Where(process => process.Id != currentProcess.Id)
            .ToArray();
        if (duplicates.Length > 0)
        {
            MessageBox.Show(
                "检测到另一个 VectorForge 正在运行。请先从系统托盘退出旧版本，再启动新版。",
                "VectorForge 已在运行",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown(3);
            return;
        }

        // Second guard after the process-name check; the Local\ prefix scopes the mutex to the
        // current session.
        _singleInstanceMutex = new Mutex(true, @"Local\VectorForgeIllustratorMonitor", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "VectorForge 已经在运行。",
                "VectorForge",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown(3);
            return;
        }

        // Closing the main window does not end the app; only an explicit Shutdown call does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        if (MainWindow is MainWindow window)
        {
            window.SaveSettingsForSystemShutdown();
        }
        base.OnSessionEnding(e);
    }
}

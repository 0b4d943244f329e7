/*
 * Builds a MonitorCoordinator whose PDF job watches a fresh temp root, exporting through
 * WorkerProcessIllustratorExporter with the IllustratorStandIn executable. Every record and status
 * the coordinator raises is collected into concurrent queues. Tests write files with WriteAi, call
 * Coordinator.Start, and poll Count, Statuses or FullScans through Until. DisposeAsync pauses the
 * coordinator and then disposes it.
 */
using System.Collections.Concurrent;
using System.Text;
using VectorForge.Services;

namespace VectorForge.Tests;

/// <summary>The PDF job as MainWindow joins it, on a test-transport exporter that starts the Illustrator stand-in.</summary>
sealed class CoordinatorHarness : IAsyncDisposable
{
    /// <summary>
    /// Each harness gets its own temp folder; DisposeAsync does not remove it.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("vf-root-").FullName;
    public readonly AppSettings Settings = new();
    /// <summary>
    /// Concurrent queues, because events may be raised on coordinator threads while the test thread
    /// reads them.
    /// </summary>
    public readonly ConcurrentQueue<ProcessingRecord> Records = new();
    public readonly ConcurrentQueue<JobStatus> Statuses = new();
    public readonly MonitorCoordinator Coordinator;
    public static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "IllustratorStandIn.exe" : "IllustratorStandIn");

    public CoordinatorHarness(Action<MonitorJobSettings>? configure = null, double stabilitySeconds = 0)
    {
        // A 24-hour window and a 1-second interval give several scans quickly; configure runs
        // afterward and can override any of them.
        Settings.PdfJob = new() { Kind = ExportKind.Pdf, Enabled = true, RootPaths = [Root], ModifiedWithinHours = 24, ScanIntervalSeconds = 1 };
        configure?.Invoke(Settings.PdfJob);
        // A zero stability span is passed unless a test asks for one.
        Coordinator = new MonitorCoordinator(Settings, new AppLogger(), new WorkerProcessIllustratorExporter(new AppLogger(), StandIn, true), TimeSpan.FromSeconds(stabilitySeconds));
        Coordinator.RecordAdded += (_, record) => Records.Enqueue(record);
        Coordinator.StatusChanged += (_, status) => Statuses.Enqueue(status);
    }

    public static byte[] Pdf(string text)
    {
        // Header, one page object, the text as a comment, then startxref with body.Length as the
        // offset. ASCII encoding turns each non-ASCII character, as in logo_草稿.ai, into one byte,
        // so the offset still equals the body's byte count.
        var body = $"%PDF-1.4\n1 0 obj <</Type /Page>> endobj\n% {text}\n";
        return Encoding.ASCII.GetBytes($"{body}startxref\n{body.Length}\n%%EOF\n");
    }

    public string WriteAi(string name, bool pdfCompatible = true, string? folder = null)
    {
        var path = Path.Combine(folder ?? Root, name);
        // A GUID makes each file's content distinct; the non-compatible form starts with a
        // PostScript header instead of %PDF.
        File.WriteAllBytes(path, pdfCompatible ? Pdf(name + Guid.NewGuid()) : Encoding.ASCII.GetBytes("%!PS-Adobe-3.0 native AI " + Guid.NewGuid()));
        return path;
    }

    /// <summary>
    /// Substring match, so a reason containing 三次导出失败 also counts toward 导出失败.
    /// </summary>
    public int Count(string reason) => Records.Count(record => record.Reason.Contains(reason));

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        // Checks the condition before the deadline, so a condition that is already true returns at
        // once; otherwise it polls every 100 ms.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
    }

    /// <summary>Waits until <paramref name="scans"/> more full scans of the PDF job have finished.</summary>
    public async Task FullScans(int scans = 2)
    {
        var seen = Statuses.Count;
        // Only statuses raised after this call count. With the default of 2, three new 扫描中
        // statuses are needed, so two scans that began after this call have ended before the third
        // began.
        await Until(() => Statuses.Skip(seen).Count(status => status.State == "扫描中") > scans);
    }

    public async ValueTask DisposeAsync()
    {
        await Coordinator.PauseAsync();
        Coordinator.Dispose();
    }
}

/*
 * Runs exports in a child copy of this executable started with "--worker", sending each request as
 * one JSON line on stdin and reading one JSON line per reply from stdout. A one-slot semaphore
 * makes every export and close take turns, so one caller at a time touches the single worker
 * process, its session id and its last-use time. Each export prepares the session manager and
 * restarts the worker when the session id changes. It then sends the request and waits for a
 * handshake line before moving from the startup deadline to the per-file timeout. Failures,
 * timeouts and cancellation kill the worker and ask the session manager to recover, and
 * LastCleanupSafe and LastBlockers report whether cleanup may go ahead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VectorForge.Services;

public sealed class WorkerProcessIllustratorExporter : IIllustratorExporter, IDisposable
{
    private readonly AppLogger _logger;
    private readonly string? _executablePath;
    private readonly bool _testTransport;
    private readonly IllustratorSessionManager _session;
    /// <summary>
    /// Taken by ExportAsync, CloseAsync and CloseIfIdleAsync, so the worker process is never driven
    /// by two calls at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private DateTimeOffset _lastUse;
    /// <summary>
    /// Session id the running worker serves; a request carrying a different id makes ExportAsync
    /// close the worker first.
    /// </summary>
    private Guid _workerSession;
    public event Action<string>? Progress;
    /// <summary>
    /// Reset to true at the start of each export and set false once the request is sent. It becomes
    /// true again only on success, on takeover or ambiguous ownership, or after a recovery that
    /// succeeds.
    /// </summary>
    public bool LastCleanupSafe { get; private set; } = true;
    /// <summary>
    /// Illustrator identities captured just before a request is sent; refilled by RecoverCoreAsync
    /// if recovery fails while this list is empty.
    /// </summary>
    public List<IllustratorIdentity> LastBlockers { get; private set; } = new();
    /// <summary>
    /// Limit from the start of an export until the worker's handshake; after the handshake, the
    /// caller's timeout counts instead.
    /// </summary>
    internal TimeSpan StartupTimeout { get; set; } = TimeSpan.FromSeconds(120);

    public WorkerProcessIllustratorExporter(AppLogger logger, string? executablePath = null)
        : this(logger, executablePath, false) { }

    /// <summary>
    /// Test transport skips session preparation and recovery, identity snapshots and the rule that
    /// success must follow a handshake.
    /// </summary>
    internal WorkerProcessIllustratorExporter(AppLogger logger, string? executablePath, bool testTransport)
    {
        AppPaths.EnsureCreated();
        _logger = logger;
        _executablePath = executablePath;
        _testTransport = testTransport;
        _session = new(logger);
    }

    public void AllowRecoveryCheck() => _session.AllowRecoveryCheck();

    /// <summary>
    /// Reuses the export pipeline with the preset flag and empty paths, under a two-minute limit; a
    /// failed result is rethrown as IOException carrying the worker's message.
    /// </summary>
    public async Task<IReadOnlyList<string>> ReadPdfPresetsAsync(IllustratorSessionMode mode = IllustratorSessionMode.Unattended, CancellationToken token = default)
    {
        var request = new ExportRequest
        {
            ReadPdfPresets = true,
            SessionMode = mode,
            Kind = ExportKind.Pdf,
            SourcePath = "",
            WorkingPrefix = "",
            OwnershipFile = ""
        };
        var result = await ExportAsync(request, TimeSpan.FromMinutes(2), token);
        if (!result.Success) throw new IOException(result.ErrorMessage);
        return result.PdfPresets;
    }

    public async Task<ExportResult> ExportAsync(ExportRequest request, TimeSpan timeout, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        var ready = false;
        var watch = Stopwatch.StartNew();
        LastCleanupSafe = true;
        try
        {
            if (!_testTransport)
            {
                _session.Prepare(request);
                // A worker bound to another session is closed without relinquishing, so the
                // session manager keeps the state that Prepare just set.
                if (_process is not null && _workerSession != request.SessionId)
                {
                    await CloseCoreAsync(false);
                }
                _workerSession = request.SessionId;
            }
            StartWorker();
            // Defaults the progress file to the worker directory plus the job id in "N" format
            // plus ".stage".
            request.ProgressPath = string.IsNullOrEmpty(request.ProgressPath)
                ? Path.Combine(AppPaths.WorkerDirectory, request.JobId.ToString("N") + ".stage") : request.ProgressPath;
            LastBlockers = _testTransport ? new() : IllustratorSessionManager.CurrentIdentities();
            // From here on, any throw leaves cleanup marked unsafe unless recovery succeeds, and
            // the finally block keeps the progress file.
            LastCleanupSafe = false;
            // Line endings are stripped because the worker reads requests one line at a time.
            await _process!.StandardInput.WriteLineAsync(AtomicJsonStore.Serialize(request).ReplaceLineEndings(""));
            await _process.StandardInput.FlushAsync(token);
            var startupDeadline = watch.Elapsed + StartupTimeout;
            var fileDeadline = TimeSpan.MaxValue;
            Task<string?>? pendingRead = null;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // A read still pending after a one-second tick is reused, never replaced, so two
                // reads never run at once on the same stream.
                pendingRead ??= _process.StandardOutput.ReadLineAsync(token).AsTask();
                var remaining = (ready ? fileDeadline : startupDeadline) - watch.Elapsed;
                if (remaining <= TimeSpan.Zero) throw new TimeoutException(ready ? "单文件处理超过设置的超时时间" : "Illustrator 启动或会话检查超时");
                var readTask = pendingRead;
                // Waits at most one second so progress refreshes regularly. With 0.4 s remaining
                // it waits 0.4 s, and the next pass throws the timeout.
                var delayTask = Task.Delay(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1), token);
                if (await Task.WhenAny(readTask, delayTask) == readTask)
                {
                    var line = await readTask;
                    pendingRead = null;
                    // Null means stdout reached end of stream, so the worker has exited.
                    if (line is null) throw new IOException("Worker 提前退出");
                    var result = AtomicJsonStore.Deserialize<ExportResult>(line) ?? throw new IOException("无效 Worker 响应");
                    if (result.JobId != request.JobId) throw new IOException("Worker 响应任务 ID 不匹配");
                    if (result.IsHandshake)
                    {
                        if (ready) throw new IOException("重复 Worker 握手");
                        ready = true;
                        // The per-file timeout starts at the handshake, so time spent launching
                        // Illustrator does not count against it.
                        fileDeadline = watch.Elapsed + timeout;
                        continue;
                    }
                    if (result.Success && !ready && !_testTransport) throw new IOException("Worker 未握手即返回导出成功");
                    // On takeover or ambiguous ownership the session is handed back and the worker
                    // stopped without recovery, so cleanup is reported safe.
                    if (result.ErrorCode is "USER_TAKEOVER" or "OWNERSHIP_AMBIGUOUS")
                    {
                        _session.Relinquish();LastCleanupSafe = true;StopWorkerOnly();return result;
                    }
                    if (!result.Success)
                    {
                        // Failure replies get the stage read from the progress file. Before the
                        // handshake they are reclassified as session unavailable, then recovery
                        // decides whether cleanup is safe.
                        result.Stage = WorkerHost.ReadStage(request.ProgressPath);
                        if (!ready && !_testTransport) result.ErrorCode = "SESSION_UNAVAILABLE";
                        await RecoverCoreAsync();
                        result.SafeToCleanup = LastCleanupSafe;
                        result.SharedInstance = !LastCleanupSafe;
                        return result;
                    }
                    LastCleanupSafe = true;return result;
                }
                else
                {
                    // Before the handshake the stage is shown as Starting with a limit in seconds;
                    // after it, the stage comes from the progress file with a limit in minutes.
                    Progress?.Invoke($"{StageName(ready ? WorkerHost.ReadStage(request.ProgressPath) : "Starting")} · 已用 {watch.Elapsed:mm\\:ss} · 上限 {(ready ? $"{timeout.TotalMinutes} 分钟" : $"{StartupTimeout.TotalSeconds} 秒")}");
                }
            }
        }
        catch (SessionUnavailableException ex) { return ExportResult.Failed(request.JobId,ex.Code,ex.Message); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { await RecoverCoreAsync();throw; }
        catch (Exception ex)
        {
            // The stage is read before recovery runs.
            var stage = WorkerHost.ReadStage(request.ProgressPath);
            _logger.Error("Worker 会话异常：" + ex.Message);
            Progress?.Invoke("正在恢复 Illustrator，会话重建后继续其他文件");
            await RecoverCoreAsync();
            // After a handshake, or in test transport, a timeout becomes FILE_TIMEOUT and other
            // errors SESSION_INTERRUPTED; before a handshake, every error becomes
            // SESSION_UNAVAILABLE.
            var result = ExportResult.Failed(request.JobId, ready || _testTransport ? ex is TimeoutException ? "FILE_TIMEOUT" : "SESSION_INTERRUPTED" : "SESSION_UNAVAILABLE", ex.Message);
            result.Stage = stage;
            result.SharedInstance = !LastCleanupSafe;
            result.SafeToCleanup = LastCleanupSafe;
            // A blocked recovery overrides whichever code was picked above.
            if (_session.RecoveryBlocked) result.ErrorCode = "RECOVERY_BLOCKED";
            return result;
        }
        finally
        {
            _lastUse = DateTimeOffset.UtcNow;
            // The progress file is deleted only when cleanup is safe, and delete errors are
            // ignored.
            if (LastCleanupSafe && !string.IsNullOrEmpty(request.ProgressPath)) { try { File.Delete(request.ProgressPath); } catch { } }
            _gate.Release();
        }
    }

    /// <summary>
    /// Reuses a live worker; otherwise it disposes the exited one and launches a new one with
    /// redirected UTF-8 streams without a byte-order mark.
    /// </summary>
    private void StartWorker()
    {
        if (_process is { HasExited: false }) return;
        _process?.Dispose();
        _process = Process.Start(new ProcessStartInfo(_executablePath ?? Environment.ProcessPath!, "--worker")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError=true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),StandardErrorEncoding=new UTF8Encoding(false)
        });
        if (_process is null) throw new IOException("无法启动 Worker");
        // Stderr is drained in the background so the worker cannot stall on a full stderr pipe.
        _process.StandardError.ReadToEndAsync();
    }

    /// <summary>
    /// Kills the worker before session recovery; under test transport cleanup always counts as
    /// safe.
    /// </summary>
    private async Task RecoverCoreAsync()
    {
        StopWorkerOnly();
        LastCleanupSafe = _testTransport || await _session.RecoverAsync();
        if (!LastCleanupSafe && LastBlockers.Count == 0) LastBlockers = IllustratorSessionManager.CurrentIdentities();
    }

    public async Task CloseIfIdleAsync()
    {
        // A zero wait returns at once while an export holds the gate; otherwise the worker closes
        // after 60 seconds without use.
        if (!await _gate.WaitAsync(0)) return;
        try { if (_process is not null && DateTimeOffset.UtcNow - _lastUse >= TimeSpan.FromSeconds(60)) await CloseCoreAsync(); }
        finally { _gate.Release(); }
    }

    public async Task CloseAsync()
    {
        await _gate.WaitAsync();
        try { await CloseCoreAsync(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Closing stdin asks the worker to finish. One reply line is read within 5 s, and
    /// SESSION_RELEASING confirms the release. A second 5 s limit then applies to the exit.
    /// </summary>
    private async Task CloseCoreAsync(bool relinquish = true)
    {
        if (_process is null) return;
        var releaseConfirmed = false;
        try
        {
            if (!_process.HasExited)
            {
                _process.StandardInput.Close();
                var line = await _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                if (line is not null)
                {
                    var result = AtomicJsonStore.Deserialize<ExportResult>(line);
                    releaseConfirmed = result?.ErrorCode == "SESSION_RELEASING";
                    if (relinquish && result?.ErrorCode == "USER_TAKEOVER") _session.Relinquish();
                }
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch
        {
            // On any error or timeout, a confirmed release runs full recovery while relinquishing;
            // otherwise the worker is simply killed. The finally block still runs after the early
            // return.
            if (relinquish && releaseConfirmed) { await RecoverCoreAsync();return; }
            StopWorkerOnly();
        }
        finally
        {
            _process?.Dispose();_process = null;
            // When relinquishing, this runs whether the close succeeded or failed.
            if (relinquish) _session.Relinquish();
        }
    }

    private void StopWorkerOnly()
    {
        // Kill(false) ends only the worker process, not its children, and any error is ignored.
        try { if (_process is { HasExited: false }) _process.Kill(false); } catch { }
        _process?.Dispose();_process = null;
    }

    /// <summary>
    /// Unknown or empty stages fall through to the last label.
    /// </summary>
    private static string StageName(string stage) => stage switch
        {
            "Starting" => "启动 / 检查会话",
            "Opening" => "打开 AI",
            "Exporting" => "导出文件",
            "Closing" => "关闭工作副本",
            _ => "验证结果"
        };

    /// <summary>
    /// Kills the worker without the graceful close and session relinquish that CloseAsync performs.
    /// </summary>
    public void Dispose() => StopWorkerOnly();
}

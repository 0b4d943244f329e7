using System.Security.Cryptography;

namespace VectorForge.Services;

/// <summary>每个启用的任务一个监控循环：扫描稳定的 AI，经唯一的 Worker 导出器逐个导出、验证并移到 AI 旁；失败三次后写说明并暂停自动重试。</summary>
public sealed class MonitorCoordinator : IDisposable
{
    private const int MaxAttempts = 3;
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    private readonly AppSettings _settings;
    private readonly AppLogger _logger;
    private readonly WorkerProcessIllustratorExporter _exporter;
    private readonly FileScanner _scanner;
    private readonly ManifestStore _manifest = new();
    private readonly MonitorState _state;
    private readonly OutputValidator _validator;
    private readonly object _gate = new();
    private readonly Dictionary<ExportKind, JobLoop> _loops = new();
    private readonly Dictionary<ExportKind, Task> _ended = new();
    private readonly Dictionary<ExportKind, DateTimeOffset> _reexportSince = new();
    private readonly Dictionary<ExportKind, ChangeMonitor> _monitors = new() { [ExportKind.Pdf] = new(), [ExportKind.Jpg] = new() };
    private readonly Dictionary<ExportKind, string> _lastResult = new() { [ExportKind.Pdf] = "", [ExportKind.Jpg] = "" };

    public MonitorCoordinator(AppSettings settings, AppLogger logger) : this(settings, logger, new WorkerProcessIllustratorExporter(logger)) { }

    internal MonitorCoordinator(AppSettings settings, AppLogger logger, WorkerProcessIllustratorExporter exporter, TimeSpan? stabilityWindow = null)
    {
        _settings = settings; _logger = logger; _exporter = exporter; _scanner = new FileScanner(logger);
        if (stabilityWindow is { } window) _scanner.StabilityWindow = window;
        _state = AtomicJsonStore.Load(_manifest.StatePath, () => new MonitorState());
        _validator = new OutputValidator(_state.OutputChecks);
    }

    public event EventHandler<JobStatus>? StatusChanged;
    public event EventHandler<ProcessingRecord>? RecordAdded;
    public bool IsRunning { get { lock (_gate) return _loops.Count > 0; } }

    public void Start()
    {
        lock (_gate)
            foreach (var kind in new[] { ExportKind.Pdf, ExportKind.Jpg })
            {
                if (_loops.ContainsKey(kind) || !Job(kind).Enabled) continue;
                var loop = _loops[kind] = new JobLoop();
                // A loop restarted after StopJob first awaits the stopped loop's task, so two
                // loops for one kind never run passes at the same time.
                var previous = _ended.GetValueOrDefault(kind) ?? Task.CompletedTask;
                loop.Task = Task.Run(async () => { await previous; await RunLoopAsync(kind, loop); });
            }
    }

    public async Task PauseAsync()
    {
        JobLoop[] loops;
        // Loops are detached under the lock so Start can register new ones. All are cancelled
        // before any is awaited, so they wind down together.
        lock (_gate) { loops = _loops.Values.ToArray(); _loops.Clear(); }
        foreach (var loop in loops) loop.Cancel.Cancel();
        foreach (var loop in loops) await loop.Task;
        // The exporter is closed only after every loop has finished, so no export is still using
        // it.
        await _exporter.CloseAsync();
        foreach (var kind in new[] { ExportKind.Pdf, ExportKind.Jpg }) Report(kind, "已暂停");
    }

    public void StopJob(ExportKind kind)
    {
        lock (_gate)
        {
            if (!_loops.Remove(kind, out var loop)) return;
            // The stopped task is kept so the next Start for this kind chains after it.
            loop.Cancel.Cancel(); _ended[kind] = loop.Task;
        }
    }

    public void RunNow(ExportKind kind)
    {
        lock (_gate)
            if (_loops.TryGetValue(kind, out var loop) && Job(kind).Enabled) loop.Wake();
    }

    public void RefreshJob(ExportKind kind)
    {
        ConfigureMonitor(kind);
        _scanner.ResetStability(kind);
        RunNow(kind);
    }

    public void RetryFailures(ExportKind kind)
    {
        lock (_gate)
        {
            // Only permanent failures of this kind are cleared. Open failures keep their attempt
            // count and retry time.
            foreach (var key in _state.Failures.Where(pair => pair.Value.Kind == kind).Select(pair => pair.Key).ToArray()) _state.Failures.Remove(key);
            SaveState();
        }
        _exporter.AllowRecoveryCheck();
        RunNow(kind);
    }

    public void Reexport(ExportKind kind)
    {
        // From now on, any file never exported, or last exported before this moment, counts as
        // needing export. The marker is never cleared.
        lock (_gate) _reexportSince[kind] = DateTimeOffset.UtcNow;
        RunNow(kind);
    }

    public Task<IReadOnlyList<string>> ReadPdfPresetsAsync()
    {
        IllustratorSessionMode mode;
        lock (_settings) mode = _settings.SessionMode;
        return _exporter.ReadPdfPresetsAsync(mode);
    }

    public void Dispose()
    {
        lock (_gate) { foreach (var loop in _loops.Values) loop.Cancel.Cancel(); _loops.Clear(); }
        foreach (var monitor in _monitors.Values) lock (monitor) monitor.Dispose();
        _exporter.Dispose();
    }

    private MonitorJobSettings Job(ExportKind kind) { lock (_settings) return kind == ExportKind.Pdf ? _settings.PdfJob : _settings.JpgJob; }

    private void ConfigureMonitor(ExportKind kind)
    {
        var monitor = _monitors[kind];
        lock (monitor) monitor.Configure(Job(kind).RootPaths);
    }

    private async Task RunLoopAsync(ExportKind kind, JobLoop loop)
    {
        var token = loop.Cancel.Token;
        ConfigureMonitor(kind);
        Report(kind, "运行中");
        var lastPass = DateTime.MinValue;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var job = Job(kind);
                if (!job.Enabled) break;
                var now = DateTimeOffset.UtcNow;
                // The non-short-circuit `|` runs both TakeFullScan and ConsumeSignal, so both
                // flags are cleared even when the first is already set.
                var full = loop.TakeFullScan() | _monitors[kind].ConsumeSignal() || now - job.LastScanUtc >= TimeSpan.FromSeconds(job.ScanIntervalSeconds);
                // Without a full scan, files awaiting stability are rechecked at most once per
                // stability window.
                if (full || _scanner.HasPendingStability(kind) && DateTime.UtcNow - lastPass >= _scanner.StabilityWindow)
                {
                    // Only full scans restart the scan-interval clock.
                    if (full) job.LastScanUtc = now;
                    lastPass = DateTime.UtcNow;
                    try { await PassAsync(kind, job, full, token); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { _logger.Error($"{kind} 扫描失败：{ex.Message}"); Report(kind, "扫描失败，稍后重试"); }
                }
                else await _exporter.CloseIfIdleAsync();
                await loop.WaitAsync(Tick, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        lock (_gate) if (_loops.GetValueOrDefault(kind) == loop) _loops.Remove(kind);
        Report(kind, "已停止");
    }

    private async Task PassAsync(ExportKind kind, MonitorJobSettings job, bool full, CancellationToken token)
    {
        var stats = new ScanStatistics();
        Report(kind, full ? "扫描中" : "复查待稳定文件");
        CleanupLeftovers();
        // Only the versions seen before the scan are acknowledged afterwards, so changes arriving
        // during the scan stay signalled.
        var changed = _monitors[kind].Snapshot();
        if (full) TrackMissing(kind, job, stats);
        var candidates = await _scanner.FindStableCandidatesAsync(job, token, file => NeedsExport(kind, job, file, stats), null, !full);
        foreach (var (path, version) in changed) _monitors[kind].Acknowledge(path, version);
        foreach (var file in candidates)
        {
            token.ThrowIfCancellationRequested();
            // False means Illustrator is waiting. The remaining candidates wait for a later pass,
            // and the last result is not updated.
            if (!await ExportAsync(kind, job, file, stats, token)) return;
        }
        lock (_gate) _lastResult[kind] = stats.ToString();
        Report(kind, "运行中");
    }

    private bool NeedsExport(ExportKind kind, MonitorJobSettings job, FileInfo file, ScanStatistics stats)
    {
        stats.Scanned++;
        if (FileScanner.FindSkipKeyword(file, job) is not null) { stats.Skipped++; return false; }
        var key = OutputMatcher.ManifestKey(file.FullName, kind);
        DateTimeOffset? reexport;
        lock (_gate)
        {
            // A permanent failure blocks retries only while length and write time are unchanged,
            // so an edited AI is tried again.
            if (_state.Failures.TryGetValue(key, out var failure) && SameSource(failure, file)) return false;
            if (_state.OpenFailures.TryGetValue(key, out var open) && SameSource(open, file) && open.NextAttemptUtc > DateTimeOffset.UtcNow) return false;
            reexport = _reexportSince.TryGetValue(kind, out var since) ? since : null;
        }
        var entry = _manifest.Get(file.FullName, kind);
        if (reexport is { } requested && (entry is null || entry.LastSuccessUtc < requested)) return true;
        // With no manifest entry, a file that already has outputs beside it is left alone.
        if (entry is null) return OutputMatcher.FindLegacyOutputs(file, kind).Count == 0;
        if (!OutputMatcher.ManifestIsCurrent(entry, file, kind) || !MadeWith(entry, job)) return true;
        // Only an Invalid output triggers re-export. Deferred, meaning locked or unreadable, does
        // not.
        lock (_gate) return _validator.Check(entry.OutputFiles[0], kind) == OutputHealth.Invalid;
    }

    private static bool SameSource(FailureState failure, FileInfo file) => failure.Length == file.Length && failure.ModifiedUtc == file.LastWriteTimeUtc;

    /// <summary>
    /// For JPG, only the DPI or the pixel width is compared, depending on the sizing mode. Changing
    /// the unused value causes no re-export.
    /// </summary>
    private static bool MadeWith(ExportManifestEntry entry, MonitorJobSettings job) => entry.Kind == ExportKind.Pdf
        ? entry.PdfPreset == job.PdfPreset
        : entry.JpgSizing == job.JpgSizing && entry.JpgQuality == job.JpgQuality && (job.JpgSizing == JpgSizingMode.Dpi ? entry.JpgDpi == job.JpgDpi : entry.JpgPixelWidth == job.JpgPixelWidth);

    /// <returns>false 时 Illustrator 暂不可用，本轮其余文件留待稍后。</returns>
    private async Task<bool> ExportAsync(ExportKind kind, MonitorJobSettings job, FileInfo file, ScanStatistics stats, CancellationToken token)
    {
        var key = OutputMatcher.ManifestKey(file.FullName, kind);
        FailureState? open;
        // An open failure carries over only for the same source. An edited AI starts again at
        // attempt 1.
        lock (_gate) open = _state.OpenFailures.GetValueOrDefault(key) is { } o && SameSource(o, file) ? o : null;
        file.Refresh();
        // Size and write time are captured before export. They detect edits during the export and
        // are stored with any failure.
        var (length, modified) = (file.Length, file.LastWriteTimeUtc);
        var request = new ExportRequest
        {
            Kind = kind, Attempt = (open?.Attempts ?? 0) + 1, SourcePath = file.FullName, WorkingPrefix = "", OwnershipFile = "",
            PdfPreset = job.PdfPreset, JpgSizing = job.JpgSizing, JpgDpi = job.JpgDpi, JpgPixelWidth = job.JpgPixelWidth, JpgQuality = job.JpgQuality,
        };
        lock (_settings) request.SessionMode = _settings.SessionMode;
        // The temp name is unique per job and contains ".vectorforge-temp-". The validator
        // therefore never caches it, and Discard finds leftovers by this prefix.
        request.WorkingPrefix = Path.Combine(file.DirectoryName!, Path.GetFileNameWithoutExtension(file.Name) + ".vectorforge-temp-" + request.JobId.ToString("N"));
        Action<string> progress = text => Report(kind, "导出中 · " + text);
        Report(kind, "导出中 · " + file.Name);
        ExportResult? result = null;
        string? error = null; var stage = "Preparing";
        _exporter.Progress += progress;
        try
        {
            result = await _exporter.ExportAsync(request, TimeSpan.FromMinutes(job.TimeoutMinutes), token);
            // These codes mean Illustrator is not available to us. No attempt is counted; the pass
            // stops and the file is retried later.
            if (result.ErrorCode is "WAITING_USER" or "USER_TAKEOVER" or "OWNERSHIP_AMBIGUOUS" or "RECOVERY_BLOCKED")
            {
                _logger.Info($"{kind} 等待 Illustrator：{result.ErrorMessage}");
                Report(kind, "等待 Illustrator · " + result.ErrorMessage);
                return false;
            }
            stage = result.Stage;
            if (!result.Success) error = $"{result.ErrorCode}: {result.ErrorMessage}";
            else
            {
                stage = "Validating";
                // Exactly one temporary output is expected. Otherwise the empty path fails the
                // prefix check and counts as Invalid.
                var temp = result.TemporaryOutputs.Count == 1 ? result.TemporaryOutputs[0] : "";
                OutputHealth health;
                lock (_gate) health = temp.StartsWith(request.WorkingPrefix, StringComparison.OrdinalIgnoreCase) ? _validator.Check(temp, kind) : OutputHealth.Invalid;
                if (health != OutputHealth.Valid)
                    error = "OUTPUT_INVALID: 导出结果未通过验证";
                else if (Changed(file, length, modified)) _logger.Info("导出期间 AI 已变化，稍后重新导出：" + file.FullName);
                else Complete(kind, job, file, temp, result, stats);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { error = ex.Message; }
        finally
        {
            _exporter.Progress -= progress;
            // This runs on every path, including cancellation. After Complete has moved the temp
            // file, nothing matching remains.
            Discard(request.WorkingPrefix, result);
        }
        if (error is null) return true;
        // Reusing the open failure lets Errors accumulate across attempts.
        var failure = open ?? new FailureState { SourcePath = file.FullName, Kind = kind };
        lock (_gate)
        {
            failure.Attempts = request.Attempt; failure.Stage = stage; failure.Errors.Add(error); failure.Length = length; failure.ModifiedUtc = modified;
            failure.NextAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(job.ScanIntervalSeconds); // 下一次尝试等一个扫描间隔
        }
        Fail(failure, key, stats);
        // A counted failure still returns true so the pass continues with the next file.
        return true;
    }

    private static bool Changed(FileInfo file, long length, DateTime modified) { file.Refresh(); return !file.Exists || file.Length != length || file.LastWriteTimeUtc != modified; }

    private void Complete(ExportKind kind, MonitorJobSettings job, FileInfo file, string temp, ExportResult result, ScanStatistics stats)
    {
        var output = Path.Combine(file.DirectoryName!, Path.GetFileNameWithoutExtension(file.Name) + (kind == ExportKind.Pdf ? ".pdf" : ".jpg"));
        FileSafety.RequireOutput(file.FullName, output, kind);
        string sha;
        // The hash is taken before the output is moved into place.
        using (var stream = file.OpenRead()) sha = Convert.ToHexString(SHA256.HashData(stream));
        File.Move(temp, output, true);
        _manifest.Put(new ExportManifestEntry
        {
            SourcePath = file.FullName, SourceSha256 = sha, Kind = kind, SourceLength = file.Length, SourceModifiedUtc = file.LastWriteTimeUtc, ArtboardCount = result.ArtboardCount,
            PdfPreset = job.PdfPreset, JpgSizing = job.JpgSizing, JpgDpi = job.JpgDpi, JpgPixelWidth = job.JpgPixelWidth, JpgQuality = job.JpgQuality,
            OutputFiles = [output], LastSuccessUtc = DateTimeOffset.UtcNow,
        });
        var key = OutputMatcher.ManifestKey(file.FullName, kind);
        // The non-short-circuit `|` removes the key from both maps.
        lock (_gate) if (_state.OpenFailures.Remove(key) | _state.Failures.Remove(key)) SaveState();
        RemoveNote(file.FullName, kind, key);
        _scanner.AcknowledgeStability(kind, file.FullName);
        stats.Succeeded++;
        _logger.Info($"已导出 {kind}：{output}");
        AddRecord(kind, output, "导出成功");
    }

    private void Fail(FailureState failure, string key, ScanStatistics stats)
    {
        var (kind, source, error) = (failure.Kind, failure.SourcePath, failure.Errors[^1]);
        _logger.Error($"{kind} 第 {failure.Attempts} 次导出失败：{source}；{error}");
        lock (_gate)
        {
            _state.OpenFailures.Remove(key);
            // Attempts 1 and 2 stay open and retry after NextAttemptUtc. Attempt 3 moves to
            // Failures, which blocks retries until the source changes or RetryFailures runs.
            if (failure.Attempts < MaxAttempts) _state.OpenFailures[key] = failure; else _state.Failures[key] = failure;
            SaveState();
        }
        if (failure.Attempts < MaxAttempts) { AddRecord(kind, source, $"第 {failure.Attempts} 次导出失败，稍后重试：{error}"); return; }
        // If the note cannot be written, this is only logged; the failure itself is already saved.
        try { var note = FailureNote.Write(source, kind, failure, DateTimeOffset.Now); lock (_gate) { _state.FailureNotes[key] = note; SaveState(); } }
        catch (Exception ex) { _logger.Error("无法写入失败说明：" + ex.Message); }
        _logger.WriteFailure(source, kind, failure.Errors);
        stats.Failed++;
        AddRecord(kind, source, $"三次导出失败，已暂停自动重试（{FailureNote.StageLabel(failure.Stage)}）：{error}");
    }

    private void RemoveNote(string source, ExportKind kind, string key)
    {
        string? note;
        lock (_gate) { if (!_state.FailureNotes.Remove(key, out note)) return; SaveState(); }
        try { if (File.Exists(note)) FailureNote.Remove(source, kind, note); }
        catch (Exception ex) { _logger.Error("无法删除失败说明：" + ex.Message); }
    }

    private void Discard(string prefix, ExportResult? result)
    {
        var paths = new[] { prefix + ".pdf", prefix + ".jpg", prefix + "_pixels" }.Where(path => File.Exists(path) || Directory.Exists(path)).ToList();
        if (paths.Count == 0) return;
        lock (_gate)
        {
            // Files are deleted only when the exporter marks them safe. Anything left is kept for
            // later.
            if (result is { SafeToCleanup: true }) paths.RemoveAll(TryDelete);
            if (paths.Count == 0) return;
            // Work blocked by live exporter processes is parked until those end. Everything else,
            // including a null result, is retried on each pass.
            if (result is { SafeToCleanup: false } && _exporter.LastBlockers.Count > 0) _state.Abandoned.Add(new AbandonedWork { Paths = paths, Blockers = _exporter.LastBlockers.ToList() });
            else _state.Cleanup[prefix] = paths;
            SaveState();
        }
    }

    private void CleanupLeftovers()
    {
        lock (_gate)
        {
            var removed = 0;
            foreach (var (prefix, paths) in _state.Cleanup.ToArray()) { removed += paths.RemoveAll(TryDelete); if (paths.Count == 0) _state.Cleanup.Remove(prefix); }
            // Abandoned paths are deleted only once none of their blockers matches a live process.
            foreach (var work in _state.Abandoned.Where(work => !work.Blockers.Any(blocker => blocker.MatchesLiveProcess())).ToArray())
            {
                removed += work.Paths.RemoveAll(TryDelete);
                if (work.Paths.Count == 0) _state.Abandoned.Remove(work);
            }
            if (removed > 0) SaveState();
        }
    }

    private bool TryDelete(string path)
    {
        try
        {
            // Paths that are not plain are never deleted, so they stay queued.
            if (!FileSafety.IsPlainPath(path)) return false;
            if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            return true;
        }
        catch (Exception ex) { _logger.Error($"暂存文件暂不能删除：{path}；{ex.Message}"); return false; }
    }

    private void TrackMissing(ExportKind kind, MonitorJobSettings job, ScanStatistics stats)
    {
        // Blank roots are ignored.
        var roots = job.RootPaths.Where(root => !string.IsNullOrWhiteSpace(root)).Select(Path.GetFullPath).ToArray();
        foreach (var entry in _manifest.GetEntries(kind).Where(entry => roots.Any(root => FileSafety.UnderRoot(entry.SourcePath, root))))
        {
            var key = OutputMatcher.ManifestKey(entry.SourcePath, kind);
            lock (_gate)
            {
                // Deletion takes two full scans. The first miss records the time; a later full
                // scan must confirm it. If the AI reappears, the mark is cleared.
                if (File.Exists(entry.SourcePath)) { if (_state.MissingSince.Remove(key)) SaveState(); continue; }
                if (_state.MissingSince.TryAdd(key, DateTimeOffset.UtcNow)) { SaveState(); continue; } // 到下一次完整扫描再确认删除
            }
            try { if (!FileSafety.ConfirmMissing(entry.SourcePath)) continue; }
            catch (Exception ex) { _logger.Error($"无法确认 AI 已删除：{entry.SourcePath}；{ex.Message}"); continue; }
            foreach (var output in entry.OutputFiles)
            {
                // Each output is checked against its source before deletion. IO errors are
                // recorded, but the entry is still removed.
                try { FileSafety.RequireOutput(entry.SourcePath, output, kind); if (File.Exists(output)) File.Delete(output); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AddRecord(kind, output, ex.Message); }
            }
            _manifest.Remove(entry.SourcePath, kind);
            lock (_gate) { _state.MissingSince.Remove(key); _state.Failures.Remove(key); _state.OpenFailures.Remove(key); SaveState(); }
            RemoveNote(entry.SourcePath, kind, key);
            stats.Deleted++;
            AddRecord(kind, entry.SourcePath, "源 AI 已删除，已移除其输出");
        }
    }

    private void SaveState()
    {
        // State save failures are logged, not thrown, so the loop continues with the in-memory
        // state. ManifestStore.Put, by contrast, rethrows.
        try { AtomicJsonStore.Save(_manifest.StatePath, _state); }
        catch (Exception ex) { _logger.Error("无法保存监控状态：" + ex.Message); }
    }

    private void Report(ExportKind kind, string state)
    {
        string lastResult;
        lock (_gate) lastResult = _lastResult[kind];
        StatusChanged?.Invoke(this, new JobStatus(kind, state, _scanner.PendingStabilityCount(kind), lastResult));
    }

    private void AddRecord(ExportKind kind, string path, string reason) => RecordAdded?.Invoke(this, new ProcessingRecord(DateTimeOffset.Now, kind, path, reason));

    private sealed class JobLoop
    {
        private readonly SemaphoreSlim _wake = new(0);
        private int _fullScan;
        public CancellationTokenSource Cancel { get; } = new();
        public Task Task { get; set; } = Task.CompletedTask;
        /// <summary>
        /// Wake requests a full scan and ends the current one-second wait early.
        /// </summary>
        public void Wake() { Interlocked.Exchange(ref _fullScan, 1); _wake.Release(); }
        public bool TakeFullScan() => Interlocked.Exchange(ref _fullScan, 0) == 1;
        public Task WaitAsync(TimeSpan timeout, CancellationToken token) => _wake.WaitAsync(timeout, token);
    }
}

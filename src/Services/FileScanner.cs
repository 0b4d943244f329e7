/*
 * Picks out the .ai files under the configured roots that are ready to export: a file's length and
 * last write time must stay unchanged across scans for a whole stability window.
 * FindStableCandidatesAsync either walks every root through EnumerateAiFiles or, in pending mode,
 * rechecks only the paths already being watched. It then filters by root, visibility and the
 * modified-within cutoff, and compares each file's snapshot with the one stored under its
 * kind-prefixed key. The shared _stability map, guarded by _stabilityGate, holds one observation
 * per kind and path. Entries are cleared per file by AcknowledgeStability, per kind by
 * ResetStability, and by each scan for files of its kind it did not see again.
 */
namespace VectorForge.Services;

/// <summary>扫描监控根目录中的 .ai 文件；程序与历史版本留下的暂存文件会被识别并跳过，文件在稳定窗口内未变化才作为待处理候选。</summary>
public sealed class FileScanner
{
    private AppLogger _logger;
    /// <summary>
    /// Every read and write of _stability takes this lock, including the per-kind queries callers
    /// make between scans.
    /// </summary>
    private readonly object _stabilityGate = new();
    /// <summary>
    /// The key is kind + "|" + full path, compared ignoring case, so one file watched by both PDF
    /// and JPG jobs gets two independent entries. The value holds the snapshot and the scan time
    /// when that snapshot was first seen.
    /// </summary>
    private readonly Dictionary<string, StabilityObservation> _stability = new(StringComparer.OrdinalIgnoreCase);
    public FileScanner(AppLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A file must keep the same snapshot for at least this long between its first and a later
    /// scan. Zero or negative makes a file stable on the very scan that first records it.
    /// </summary>
    internal TimeSpan StabilityWindow { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Replaceable clock, read once per scan, so every file in one pass shares the same observation
    /// time.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Returns the first configured keyword found in the name without its extension, ignoring case,
    /// or null. Example: keyword "draft" matches "Logo_DRAFT.ai"; text that appears only in the
    /// extension never matches.
    /// </summary>
    internal static string? FindSkipKeyword(FileInfo source, MonitorJobSettings settings)
    {
        string fileName = Path.GetFileNameWithoutExtension(source.Name);
        return settings.SkipFileNameKeywords.FirstOrDefault(keyword =>
            fileName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task. A needsExport that returns false
    /// excludes a file before it is observed, so any entry that file had is dropped at the end of
    /// the scan.
    /// </summary>
    public Task<IReadOnlyList<FileInfo>> FindStableCandidatesAsync(
        MonitorJobSettings settings,
        CancellationToken cancellationToken,
        Func<FileInfo, bool>? needsExport = null,
        IReadOnlySet<string>? changedPaths = null,
        bool pendingOnly = false)
    {
        // Missing roots are dropped, and a folder given twice (equal after full-path
        // normalisation, ignoring case) is scanned once.
        var roots = settings.RootPaths.Where(Directory.Exists).Where(root => FileSafety.IsVisible(root, root)).Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // With no usable root nothing can be observed, so every entry of this kind is cleared
        // instead of being left to turn stable later.
        if (roots.Length == 0)
        {
            ClearKind(settings.Kind);
            return Task.FromResult<IReadOnlyList<FileInfo>>(Array.Empty<FileInfo>());
        }

        DateTime observedUtc = UtcNow();
        // Example: ModifiedWithinHours = 24 at 10:00 UTC gives a cutoff of 10:00 UTC the previous
        // day.
        DateTime cutoff = observedUtc.AddHours(-settings.ModifiedWithinHours);
        // Pending mode walks no folders. It takes the paths already in the map for this kind,
        // keeping those that still exist under a current root, so files waiting out their window
        // are rechecked without a full walk.
        List<string> pendingPaths = pendingOnly
            ? PendingPaths(settings.Kind)
                .Where(File.Exists)
                .Where(path => roots.Any(root => FileSafety.UnderRoot(path, root)))
                .ToList()
            : new List<string>();
        // Pending paths never went through EnumerateAiFiles, so all files are checked against the
        // roots here. Overlapping roots such as C:\A and C:\A\B would list B's files twice; the
        // grouping keeps one per full path. The oldest write comes first.
        var targets = (pendingOnly ? pendingPaths.Select(path => new FileInfo(path)).ToArray()
                : roots.SelectMany(EnumerateAiFiles).ToArray())
            .Where(f => roots.Any(root => FileSafety.UnderRoot(f.FullName, root) && FileSafety.IsVisible(f.FullName, root)))
            .Where(f => IsWithinDateWindow(f, cutoff))
            .GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).Select(group => group.First())
            .OrderBy(f => f.LastWriteTimeUtc).ToArray();
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stable = new List<FileInfo>();
        foreach (var file in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (needsExport != null && !needsExport(file)) continue;
                string key = StabilityKey(settings.Kind, file.FullName);
                // Marked as observed before Snapshot, so a file that throws while being read keeps
                // its entry for the next scan.
                observed.Add(key);
                var current = Snapshot(file);
                lock (_stabilityGate)
                {
                    // A new or changed file (re)starts its window at this scan's time. Example
                    // with a 30 s window: first seen at 10:00:00 and unchanged at 10:00:20, it is
                    // not stable yet; unchanged at 10:00:31, it is returned. A change in length or
                    // write time restarts the window at the scan that sees it.
                    if (!_stability.TryGetValue(key, out var previous) || previous.Snapshot != current)
                    {
                        _stability[key] = new StabilityObservation(current, observedUtc);
                        if (StabilityWindow <= TimeSpan.Zero)
                            stable.Add(file);
                    }
                    else if (observedUtc - previous.FirstSeenUtc >= StabilityWindow)
                    {
                        // A stable file keeps its entry and old FirstSeenUtc, so every later scan
                        // returns it again until it is acknowledged or changes.
                        stable.Add(file);
                    }
                }
            }
            catch (Exception ex) { _logger.Error($"复查文件失败：{file.FullName}；{ex.Message}"); }
        }
        // Entries of this kind that this scan did not observe are dropped. That covers files
        // deleted, moved, outside the date window, rejected by needsExport or under a root no
        // longer configured. Other kinds' entries are untouched.
        lock (_stabilityGate)
        {
            string prefix = settings.Kind + "|";
            foreach (string key in _stability.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && !observed.Contains(key)).ToArray())
                _stability.Remove(key);
        }
        return Task.FromResult<IReadOnlyList<FileInfo>>(stable);
    }

    /// <summary>
    /// True while any file of this kind is inside or past its window and not yet acknowledged. The
    /// prefix uses the enum's text, matching StabilityKey.
    /// </summary>
    internal bool HasPendingStability(ExportKind kind)
    {
        lock (_stabilityGate)
            return _stability.Keys.Any(key => key.StartsWith(kind + "|", StringComparison.Ordinal));
    }

    internal int PendingStabilityCount(ExportKind kind)
    {
        lock (_stabilityGate)
            return _stability.Keys.Count(key => key.StartsWith(kind + "|", StringComparison.Ordinal));
    }

    /// <summary>
    /// Strips the kind prefix to recover the full path that StabilityKey stored.
    /// </summary>
    private string[] PendingPaths(ExportKind kind)
    {
        lock (_stabilityGate)
        {
            string prefix = kind + "|";
            return _stability.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(key => key[prefix.Length..]).ToArray();
        }
    }

    /// <summary>
    /// After removal the next scan that sees this file treats it as new, so it must wait a full
    /// window again before being returned.
    /// </summary>
    internal void AcknowledgeStability(ExportKind kind, string sourcePath)
    {
        lock (_stabilityGate)
            _stability.Remove(StabilityKey(kind, sourcePath));
    }

    internal void ResetStability(ExportKind kind) => ClearKind(kind);

    private void ClearKind(ExportKind kind)
    {
        lock (_stabilityGate)
        {
            foreach (string key in _stability.Keys.Where(key => key.StartsWith(kind + "|", StringComparison.Ordinal)).ToArray())
                _stability.Remove(key);
        }
    }

    /// <summary>
    /// Full-path normalisation gives a relative path and its absolute form the same key; case
    /// differences are absorbed by the map's comparer.
    /// </summary>
    private static string StabilityKey(ExportKind kind, string sourcePath) =>
        kind + "|" + Path.GetFullPath(sourcePath);

    internal static bool IsWithinDateWindow(FileInfo file, DateTime cutoffUtc)
    {
        // Inclusive: a file written exactly at the cutoff still counts.
        return file.LastWriteTimeUtc >= cutoffUtc;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack instead of recursion. Hidden folders and reparse
    /// points are never entered, and an unreadable folder is logged and skipped without stopping
    /// the rest. As an iterator, it does this work lazily while the caller enumerates.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateAiFiles(string root)
    {
        if (!FileSafety.IsPlainPath(root)) yield break;
        if (!FileSafety.IsVisible(root, root)) yield break;
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(root));
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            if (!FileSafety.IsVisible(current, root)) continue;
            string[] files;
            string[] folders;
            try
            {
                // Both listings are materialised inside the try because enumeration errors surface
                // while iterating, and C# forbids yield return inside a try that has a catch.
                files = Directory.EnumerateFiles(current, "*.ai", SearchOption.TopDirectoryOnly).ToArray();
                folders = Directory.EnumerateDirectories(current).ToArray();
            }
            catch (Exception ex)
            {
                _logger.Error($"无法扫描目录：{current}；{ex.Message}");
                continue;
            }
            foreach (var path in files)
            {
                string name = Path.GetFileName(path);
                // Working copies named like "a.vectorforge-temp-1.ai" or starting with
                // "vectorforge_temp_" are never returned.
                if (name.Contains(".vectorforge-temp-", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("vectorforge_temp_", StringComparison.OrdinalIgnoreCase)) continue;
                FileInfo file; try { file = new FileInfo(path); } catch { continue; }
                bool visible;
                // An attribute read that throws, for example because the file vanished, simply
                // drops the file.
                try { visible = (file.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) == 0; }
                catch { continue; }
                if (visible)
                    yield return file;
            }
            foreach (var folder in folders)
            {
                try
                {
                    var info = new DirectoryInfo(folder);
                    if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) != 0) continue;
                    pending.Push(folder);
                }
                catch (Exception ex) { _logger.Error($"无法读取子目录：{folder}；{ex.Message}"); }
            }
        }
    }

    private static FileSnapshot Snapshot(FileInfo info)
    {
        // FileInfo caches length and write time from when it was created, so Refresh is needed to
        // see changes since enumeration.
        info.Refresh();
        return new FileSnapshot(info.Length, info.LastWriteTimeUtc);
    }
    /// <summary>
    /// FirstSeenUtc is the scan time when this exact snapshot was first recorded, not the file's
    /// own write time.
    /// </summary>
    private sealed record StabilityObservation(FileSnapshot Snapshot, DateTime FirstSeenUtc);
}

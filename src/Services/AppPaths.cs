/*
 * Resolves the per-user data directory and the fixed files under it, and saves JSON by writing a
 * uniquely named temporary file and then moving it over the target. ChangeMonitor watches a set of
 * roots for .ai files and folders. Its watcher threads record each changed path with a rising
 * version number and raise a dirty flag. A consumer polls ConsumeSignal, takes a Snapshot, handles
 * the paths and calls Acknowledge with the version it saw, so a path that changed again in the
 * meantime stays pending. Mark drops paths outside the current roots, so nothing is recorded until
 * Configure has run.
 */
namespace VectorForge.Services;
public static class AppPaths
{
    public static readonly string DataDirectory = ResolveDataDirectory(); public static readonly string SettingsFile = Path.Combine(DataDirectory, "settings.json"); public static readonly string ManifestFile = Path.Combine(DataDirectory, "manifest.json"); public static readonly string LogDirectory = Path.Combine(DataDirectory, "logs"); public static readonly string WorkerDirectory = Path.Combine(DataDirectory, "worker");
    /// <summary>
    /// Resolution order is the override made absolute, then LocalApplicationData (DoNotVerify
    /// returns it even if the folder is absent), then LOCALAPPDATA, then UserProfile\AppData\Local.
    /// Because this runs in a static initializer, the throw surfaces as a
    /// TypeInitializationException on first use of AppPaths.
    /// </summary>
    private static string ResolveDataDirectory() { string? overridePath = Environment.GetEnvironmentVariable("VECTORFORGE_DATA_DIR"); if (!string.IsNullOrWhiteSpace(overridePath)) return Path.GetFullPath(overridePath); string? baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify); if (string.IsNullOrWhiteSpace(baseDir)) baseDir = Environment.GetEnvironmentVariable("LOCALAPPDATA"); if (string.IsNullOrWhiteSpace(baseDir)) baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local"); if (string.IsNullOrWhiteSpace(baseDir) || !Path.IsPathRooted(baseDir)) throw new InvalidOperationException("无法确定当前 Windows 用户的本地设置目录。"); return Path.Combine(baseDir, "VectorForge"); }
    public static void EnsureCreated() { Directory.CreateDirectory(DataDirectory); Directory.CreateDirectory(LogDirectory); Directory.CreateDirectory(WorkerDirectory); }
}
public static class AtomicJsonStore
{
    public static T Load<T>(string path, Func<T> fallback) => TryLoad<T>(path, out var value) ? value : fallback();
    /// <summary>
    /// Literal JSON "null" counts as a failure as well, so Load falls back on a missing file,
    /// unreadable content or a null result.
    /// </summary>
    public static bool TryLoad<T>(string path, out T? value) { try { if (!File.Exists(path)) { value = default; return false; } value = System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options); return value is not null; } catch { value = default; return false; } }
    /// <summary>
    /// Each call gets its own temporary name, so concurrent saves don't share one, and the target
    /// is replaced only after the full text is written.
    /// </summary>
    public static void Save<T>(string path, T value) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(value, Options)); File.Move(tmp, path, true); }
    public static string Serialize<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, Options);
    public static T? Deserialize<T>(string value) => System.Text.Json.JsonSerializer.Deserialize<T>(value, Options);
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
}
public sealed class ChangeMonitor : IDisposable
{
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _changed maps each path to the version of its latest event, and _dirty is a 0/1 flag. _roots
    /// is replaced as a whole array, so watcher threads always read a complete set.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _changed = new(StringComparer.OrdinalIgnoreCase); private long _version; private int _dirty; private string[] _roots = [];
    public void Configure(IEnumerable<string> roots) {
        // Only existing, visible, plain roots survive, and roots differing only in case collapse
        // into one.
        var active = roots.Where(Directory.Exists).Select(Path.GetFullPath).Where(root => FileSafety.IsVisible(root, root)).Where(FileSafety.IsPlainPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Volatile.Write(ref _roots, active.ToArray());
        foreach (string stale in _watchers.Keys.Except(active, StringComparer.OrdinalIgnoreCase).ToArray()) { _watchers[stale].Dispose(); _watchers.Remove(stale); }
        // A watcher error or a failed creation raises the dirty flag without recording any path. A
        // rename marks both the old and the new path.
        foreach (string root in active.Where(r => !_watchers.ContainsKey(r))) { try { var w = new FileSystemWatcher(root) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite }; w.Created += (_, e) => Mark(e.FullPath); w.Changed += (_, e) => Mark(e.FullPath); w.Deleted += (_, e) => Mark(e.FullPath); w.Renamed += (_, e) => { Mark(e.OldFullPath); Mark(e.FullPath); }; w.Error += (_, _) => Interlocked.Exchange(ref _dirty, 1); w.EnableRaisingEvents = true; _watchers[root] = w; } catch { Interlocked.Exchange(ref _dirty, 1); } }
    }
    private void Mark(string path) {
        if (!Volatile.Read(ref _roots).Any(root => FileSafety.UnderRoot(path, root) && FileSafety.IsVisible(path, root))) return;
        string name = Path.GetFileName(path); if (path.Contains(".vectorforge-", StringComparison.OrdinalIgnoreCase) || name.StartsWith("vectorforge_temp_", StringComparison.OrdinalIgnoreCase)) return;
        // For example, a changed a.ai is recorded but b.png is ignored. A deleted folder named Old
        // is still recorded because it has no extension.
        if (Path.GetExtension(path).Equals(".ai", StringComparison.OrdinalIgnoreCase)) _changed[path] = Interlocked.Increment(ref _version);
        else if (Directory.Exists(path) || !Path.HasExtension(path)) _changed[path] = Interlocked.Increment(ref _version); else return;
        Interlocked.Exchange(ref _dirty, 1);
    }
    public bool ConsumeSignal() => Interlocked.Exchange(ref _dirty, 0) == 1;
    public Dictionary<string, long> Snapshot() {
        // This drops entries whose root was removed by Configure or is no longer visible, then
        // copies the rest so the caller can iterate while watchers keep adding.
        foreach (string path in _changed.Keys.ToArray()) if (!Volatile.Read(ref _roots).Any(root => FileSafety.UnderRoot(path, root) && FileSafety.IsVisible(path, root))) _changed.TryRemove(path, out _);
        return new Dictionary<string, long>(_changed, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The entry is removed only if its version still matches. If the snapshot saw 5 and a later
    /// event stored 9, the path stays pending.
    /// </summary>
    public void Acknowledge(string path, long version) => _changed.TryRemove(new KeyValuePair<string, long>(path, version));
    public void Dispose() { foreach (var w in _watchers.Values) w.Dispose(); }
}

/*
 * Holds export manifest entries in memory, keyed by OutputMatcher.ManifestKey of source path and
 * kind, and rewrites the whole manifest file after each change. Every access goes through one
 * lock.
 */
namespace VectorForge.Services;

/// <summary>无数据库 manifest 存储。</summary>
public sealed class ManifestStore
{
    private readonly string _path; private ExportManifest _manifest;
    public string StatePath => _path + ".state-v7.json";
    private readonly object _gate = new object();
    public ManifestStore(string? path = null)
    {
        AppPaths.EnsureCreated(); _path = path ?? AppPaths.ManifestFile;
        // Backups are created only when absent, so later starts never overwrite the first copy.
        foreach (string file in new[] { _path, StatePath })
            if (File.Exists(file) && !File.Exists(file + ".pre-v17.bak")) File.Copy(file, file + ".pre-v17.bak");
        if (File.Exists(_path) && !File.Exists(_path + ".pre-v7.bak")) File.Copy(_path, _path + ".pre-v7.bak");
        _manifest = AtomicJsonStore.Load(_path, () => new ExportManifest());
        // Rebuilt so that keys compare ignoring case whatever dictionary the loader produced; null
        // Entries becomes empty. Two stored keys that differ only by case make this constructor
        // throw.
        _manifest.Entries = new Dictionary<string, ExportManifestEntry>(_manifest.Entries ?? new(), StringComparer.OrdinalIgnoreCase);
    }
    public ExportManifestEntry? Get(string sourcePath, ExportKind kind)
    {
        lock (_gate)
            return _manifest.Entries.GetValueOrDefault(OutputMatcher.ManifestKey(sourcePath, kind));
    }

    public IReadOnlyList<ExportManifestEntry> GetEntries(ExportKind kind)
    {
        lock (_gate)
            return _manifest.Entries.Values.Where(entry => entry.Kind == kind).ToArray();
    }

    /// <summary>
    /// Memory and file stay in step: if saving fails, the previous entry (or its absence) is
    /// restored before the exception is rethrown.
    /// </summary>
    public void Put(ExportManifestEntry entry)
    {
        lock (_gate)
        {
            string key = OutputMatcher.ManifestKey(entry.SourcePath, entry.Kind);
            ExportManifestEntry? previous = _manifest.Entries.GetValueOrDefault(key);
            _manifest.Entries[key] = entry;
            try { AtomicJsonStore.Save(_path, _manifest); }
            catch
            {
                if (previous == null) _manifest.Entries.Remove(key);
                else _manifest.Entries[key] = previous;
                throw;
            }
        }
    }

    public void Remove(string sourcePath, ExportKind kind)
    {
        lock (_gate)
        {
            // Nothing is written when there was no entry to remove.
            if (!_manifest.Entries.Remove(OutputMatcher.ManifestKey(sourcePath, kind))) return;
            AtomicJsonStore.Save(_path, _manifest);
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Automation;
using Microsoft.Win32;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Runtime.InteropServices.Marshalling;
using Microsoft.Win32.SafeHandles;
using System.Windows.Controls.Primitives;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
#nullable enable

namespace VectorForge.Services
{
/// <summary>扫描监控根目录中的 .ai 文件；程序与历史版本留下的暂存文件会被识别并跳过，文件在稳定窗口内未变化才作为待处理候选。</summary>
public sealed class FileScanner
{
    private AppLogger _logger;
    private readonly object _stabilityGate = new();
    private readonly Dictionary<string, StabilityObservation> _stability = new(StringComparer.OrdinalIgnoreCase);
    public FileScanner(AppLogger logger)
    {
        _logger = logger;
    }

    internal TimeSpan StabilityWindow { get; set; } = TimeSpan.FromSeconds(30);
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    internal static string? FindSkipKeyword(FileInfo source, MonitorJobSettings settings)
    {
        string fileName = Path.GetFileNameWithoutExtension(source.Name);
        return settings.SkipFileNameKeywords.FirstOrDefault(keyword =>
            fileName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    public Task<IReadOnlyList<FileInfo>> FindStableCandidatesAsync(
        MonitorJobSettings settings,
        CancellationToken cancellationToken,
        Func<FileInfo, bool>? needsExport = null,
        IReadOnlySet<string>? changedPaths = null,
        bool pendingOnly = false)
    {
        var roots = settings.RootPaths.Where(Directory.Exists).Where(root => FileSafety.IsVisible(root, root)).Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (roots.Length == 0)
        {
            ClearKind(settings.Kind);
            return Task.FromResult<IReadOnlyList<FileInfo>>(Array.Empty<FileInfo>());
        }

        DateTime observedUtc = UtcNow();
        DateTime cutoff = observedUtc.AddHours(-settings.ModifiedWithinHours);
        List<string> pendingPaths = pendingOnly
            ? PendingPaths(settings.Kind)
                .Where(File.Exists)
                .Where(path => roots.Any(root => FileSafety.UnderRoot(path, root)))
                .ToList()
            : new List<string>();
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
                observed.Add(key);
                var current = Snapshot(file);
                lock (_stabilityGate)
                {
                    if (!_stability.TryGetValue(key, out var previous) || previous.Snapshot != current)
                    {
                        _stability[key] = new StabilityObservation(current, observedUtc);
                        if (StabilityWindow <= TimeSpan.Zero)
                            stable.Add(file);
                    }
                    else if (observedUtc - previous.FirstSeenUtc >= StabilityWindow)
                    {
                        stable.Add(file);
                    }
                }
            }
            catch (Exception ex) { _logger.Error($"复查文件失败：{file.FullName}；{ex.Message}"); }
        }
        lock (_stabilityGate)
        {
            string prefix = settings.Kind + "|";
            foreach (string key in _stability.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && !observed.Contains(key)).ToArray())
                _stability.Remove(key);
        }
        return Task.FromResult<IReadOnlyList<FileInfo>>(stable);
    }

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

    private string[] PendingPaths(ExportKind kind)
    {
        lock (_stabilityGate)
        {
            string prefix = kind + "|";
            return _stability.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(key => key[prefix.Length..]).ToArray();
        }
    }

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

    private static string StabilityKey(ExportKind kind, string sourcePath) =>
        kind + "|" + Path.GetFullPath(sourcePath);

    internal static bool IsWithinDateWindow(FileInfo file, DateTime cutoffUtc)
    {
        return file.LastWriteTimeUtc >= cutoffUtc;
    }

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
                if (name.Contains(".vectorforge-temp-", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("vectorforge_temp_", StringComparison.OrdinalIgnoreCase)) continue;
                FileInfo file; try { file = new FileInfo(path); } catch { continue; }
                bool hidden;
                try { hidden = (file.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) == 0; }
                catch { continue; }
                if (hidden)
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
        info.Refresh();
        return new FileSnapshot(info.Length, info.LastWriteTimeUtc);
    }
    private sealed record StabilityObservation(FileSnapshot Snapshot, DateTime FirstSeenUtc);
}
}
namespace VectorForge.Services
{
/// <summary>程序只维护一个专用 Illustrator 会话。已有 Illustrator（含旧版打开的环境）必须先关闭，程序不导出、也不接管它们。</summary>
public static class IllustratorProcess
{
    public static int[] GetProcessIds()
    {
        Process[] processes = Process.GetProcessesByName("Illustrator");
        try { return processes.Select(p => p.Id).ToArray(); }
        finally
        {
            foreach (Process process in processes) process.Dispose();
        }
    }

    public static bool IsRunning() => GetProcessIds().Length != 0;
}
}
namespace VectorForge.Services
{
/// <summary>持久化为本应用会话的归属证据：只有本程序启动、进程模块路径一致的 Illustrator 才能被恢复终止。</summary>
public sealed class IllustratorIdentity
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public int ProcessId { get; set; }
    public DateTime StartedUtc { get; set; }
    public string Executable { get; set; } = "";
    public int WindowsSession { get; set; }

    public static IllustratorIdentity Read(Process process) => new()
    {
        ProcessId = process.Id,
        StartedUtc = process.StartTime.ToUniversalTime(),
        Executable = ExecutablePath(process.Id),
        WindowsSession = process.SessionId,
    };

    public bool MatchesLiveProcess()
    {
        try
        {
            using Process live = Process.GetProcessById(ProcessId);
            return !live.HasExited && live.StartTime.ToUniversalTime() == StartedUtc &&
                   live.SessionId == WindowsSession && string.Equals(ExecutablePath(live.Id), Executable,
                       StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch { return true; }
    }

    private static string ExecutablePath(int pid)
    {
        IntPtr process = OpenProcess(0x1000, false, pid);
        if (process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var name = new StringBuilder(32768);
            int size = name.Capacity;
            if (!QueryFullProcessImageName(process, 0, name, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return name.ToString();
        }
        finally { CloseHandle(process); }
    }
}

/// <summary>管理本程序专用的 Illustrator 会话：用户已打开 Illustrator 时无人值守任务等待；只回收本程序启动并确认身份的会话。</summary>
public sealed class IllustratorSessionManager
{
    private AppLogger _logger;
    private IllustratorIdentity? _owned;
    private bool _exclusive;

    public IllustratorSessionManager(AppLogger logger)
    {
        _logger = logger;
        ResolveExecutable = RegisteredExecutable;
        EnumerateProcesses = CurrentIdentities;
        Launch = executable => Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
        });
        SessionId = Guid.NewGuid();
    }

    internal Func<string> ResolveExecutable { get; set; }
    internal Func<List<IllustratorIdentity>> EnumerateProcesses { get; set; }
    internal Func<string, Process?> Launch { get; set; }
    public Guid SessionId { get; private set; }
    public string OwnershipPath => Path.Combine(AppPaths.WorkerDirectory, SessionId.ToString("N") + ".session.json");
    public bool CanTerminate => _exclusive && _owned != null;
    public IllustratorIdentity? Owned => _owned;
    public bool RecoveryBlocked { get; private set; }

    public static List<IllustratorIdentity> CurrentIdentities()
    {
        var identities = new List<IllustratorIdentity>();
        foreach (Process process in Process.GetProcessesByName("Illustrator"))
        {
            using (process)
            {
                try
                {
                    if (!process.HasExited && process.SessionId == Process.GetCurrentProcess().SessionId)
                        identities.Add(IllustratorIdentity.Read(process));
                }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
                catch
                {
                    // 无法读取完整身份时不能当作“没有 Illustrator”；至少保留 PID，
                    // 避免立即另启会话造成并发写。
                    try { if (!process.HasExited) identities.Add(new IllustratorIdentity { ProcessId = process.Id }); }
                    catch { try { identities.Add(new IllustratorIdentity { ProcessId = process.Id }); } catch { } }
                }
            }
        }
        return identities;
    }

    public void Prepare(ExportRequest request)
    {
        if (RecoveryBlocked) throw new SessionUnavailableException("RECOVERY_BLOCKED", "专用 Illustrator 未能退出，请处理后点击重试失败项 / 恢复");
        if (_owned != null && !_owned.MatchesLiveProcess()) { _owned = null; _exclusive = false; }
        if (_owned != null && ((request.SessionMode == IllustratorSessionMode.Unattended && !_exclusive && !request.ReadPdfPresets) || (request.SessionMode == IllustratorSessionMode.Shared && _exclusive)))
            Relinquish();
        List<IllustratorIdentity> external = EnumerateProcesses();
        if (_owned == null && external.Count > 0)
        {
            if (request.SessionMode == IllustratorSessionMode.Unattended && !request.ReadPdfPresets)
                throw new SessionUnavailableException("WAITING_USER", "等待用户的 Illustrator 关闭；目录扫描继续");
        }
        else if (_owned == null)
        {
            string executable = ResolveExecutable();
            using Process? process = Launch(executable) ?? throw new IOException("无法启动 Illustrator");
            _owned = IllustratorIdentity.Read(process);
            // 模块路径是进程的权威身份；与解析出的可执行文件不一致时拒绝接管，
            // 避免超时后终止不属于本程序的进程。
            if (!string.Equals(_owned.Executable, executable, StringComparison.OrdinalIgnoreCase))
            {
                string actual = _owned.Executable;
                Relinquish();
                throw new IOException("Illustrator 启动进程路径不匹配，禁止接管：预期 " + executable + "，实际 " + actual);
            }
            _exclusive = request.SessionMode == IllustratorSessionMode.Unattended;
            SessionId = Guid.NewGuid(); AtomicJsonStore.Save(OwnershipPath, _owned);
            _logger.Info($"启动 Illustrator 专用会话 {SessionId} PID={_owned.ProcessId} 独占={_exclusive}");
        }
        request.SessionId = SessionId; request.OwnedProcessId = _owned?.ProcessId ?? 0;
        request.OwnedExecutable = _owned?.Executable ?? ""; request.OwnershipFile = OwnershipPath;
    }

    public void Relinquish()
    {
        if (_owned != null) _logger.Info("不再接管 Illustrator PID=" + _owned.ProcessId);
        _owned = null; _exclusive = false; SessionId = Guid.NewGuid();
    }

    public void AllowRecoveryCheck() => RecoveryBlocked = false;

    internal static bool MatchesApplicationDirectory(string directory, string executable)
    {
        try
        {
            string executableFull = Path.GetFullPath(executable);
            directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            return string.Equals(Path.GetDirectoryName(executableFull), directory, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Path.Combine(directory, "Support Files", "Contents", "Windows", "Illustrator.exe"), executableFull, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public async Task<bool> RecoverAsync()
    {
        if (!CanTerminate) return EnumerateProcesses().Count == 0;
        var owned = _owned!;
        if (!owned.MatchesLiveProcess()) { Relinquish(); return true; }
        try
        {
            using Process process = Process.GetProcessById(owned.ProcessId);
            // 恢复前再次确认路径，防止 PID 被复用后终止外部 Illustrator。
            var current = IllustratorIdentity.Read(process);
            if (current.StartedUtc != owned.StartedUtc || current.WindowsSession != owned.WindowsSession ||
                !string.Equals(current.Executable, owned.Executable, StringComparison.OrdinalIgnoreCase))
            {
                Relinquish(); return false;
            }
            _logger.Info($"超时/异常恢复：结束本软件专用 Illustrator PID={owned.ProcessId}");
            process.Kill(false);
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Relinquish(); return true;
        }
        catch (Exception ex) { RecoveryBlocked = true; _logger.Error("专用 Illustrator 回收失败：" + ex.Message); return false; }
    }

    private static string RegisteredExecutable()
    {
        using var classKey = Registry.ClassesRoot.OpenSubKey(@"Illustrator.Application\CLSID");
        string? clsid = classKey?.GetValue(null)?.ToString();
        using var serverKey = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}\LocalServer32");
        string command = serverKey?.GetValue(null)?.ToString()?.Trim() ?? "";
        int extension = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        string path = command.StartsWith('"') ? command.Split('"')[1] : extension < 0 ? "" : command[..(extension + 4)];
        if (!File.Exists(path) || !Path.GetFileName(path).Equals("Illustrator.exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("未找到已注册的 Illustrator，请确认已安装并能正常启动");
        return path;
    }
}

public sealed class SessionUnavailableException : IOException
{
    public SessionUnavailableException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

/// <summary>无数据库 manifest 存储。</summary>
public sealed class ManifestStore
{
    private readonly string _path; private ExportManifest _manifest;
    public string StatePath => _path + ".state-v7.json";
    private readonly object _gate = new object();
    public ManifestStore(string? path = null)
    {
        AppPaths.EnsureCreated(); _path = path ?? AppPaths.ManifestFile;
        foreach (string file in new[] { _path, StatePath })
            if (File.Exists(file) && !File.Exists(file + ".pre-v17.bak")) File.Copy(file, file + ".pre-v17.bak");
        if (File.Exists(_path) && !File.Exists(_path + ".pre-v7.bak")) File.Copy(_path, _path + ".pre-v7.bak");
        _manifest = AtomicJsonStore.Load(_path, () => new ExportManifest());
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
            if (!_manifest.Entries.Remove(OutputMatcher.ManifestKey(sourcePath, kind))) return;
            AtomicJsonStore.Save(_path, _manifest);
        }
    }
}
}

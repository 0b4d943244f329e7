/*
 * Keeps at most one Illustrator process that this program launched and may later kill, and never
 * kills one it did not start. IllustratorIdentity records PID, start time, Windows session and
 * executable path, read through kernel32. MatchesLiveProcess re-reads these so that a reused PID
 * is not taken for the owned process. Prepare fits each request to the current state: it forgets a
 * dead owned session, makes unattended work wait while a foreign Illustrator runs, or launches the
 * registered executable, saves its identity to an ownership file and stamps the request.
 * RecoverAsync kills only a confirmed owned process; if that fails, RecoveryBlocked stops Prepare
 * until AllowRecoveryCheck.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace VectorForge.Services;

/// <summary>程序只维护一个专用 Illustrator 会话。已有 Illustrator（含旧版打开的环境）必须先关闭，程序不导出、也不接管它们。</summary>
public static class IllustratorProcess
{
    /// <summary>
    /// Counts Illustrator processes in every Windows session, unlike CurrentIdentities, which keeps
    /// only this program's session. Ids are copied before the Process objects are disposed.
    /// </summary>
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

    /// <summary>
    /// Throws when the process has exited or cannot be queried: StartTime and ExecutablePath both
    /// fail then.
    /// </summary>
    public static IllustratorIdentity Read(Process process) => new()
    {
        ProcessId = process.Id,
        StartedUtc = process.StartTime.ToUniversalTime(),
        Executable = ExecutablePath(process.Id),
        WindowsSession = process.SessionId,
    };

    /// <summary>
    /// ArgumentException (no such PID) and InvalidOperationException (already exited) mean the
    /// owned process is gone. Any other failure, such as a Win32Exception from ExecutablePath, is
    /// treated as still alive, so the session is kept rather than forgotten while the process may
    /// still run.
    /// </summary>
    public bool MatchesLiveProcess()
    {
        try
        {
            using Process live = Process.GetProcessById(ProcessId);
            // All four must agree. The start time is what tells the owned process apart from a
            // later process that received the same PID.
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
        // A failed open or query throws Win32Exception carrying the system error code. The handle
        // is closed in finally on every path after a successful open.
        IntPtr process = OpenProcess(0x1000, false, pid);
        if (process == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // size is passed in as the buffer capacity and comes back holding the length actually
            // written.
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
    /// <summary>
    /// Identity of the process this manager launched, or null; only this process can ever be
    /// killed.
    /// </summary>
    private IllustratorIdentity? _owned;
    /// <summary>
    /// Set only for sessions launched for unattended requests; CanTerminate requires it.
    /// </summary>
    private bool _exclusive;

    /// <summary>
    /// The defaults read the registry, list real processes and start Illustrator hidden without the
    /// shell. Each is held in an internal property that can be replaced.
    /// </summary>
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
    /// <summary>
    /// Each new SessionId gives a new file name, so every launch saves its identity to its own
    /// file.
    /// </summary>
    public string OwnershipPath => Path.Combine(AppPaths.WorkerDirectory, SessionId.ToString("N") + ".session.json");
    public bool CanTerminate => _exclusive && _owned != null;
    public IllustratorIdentity? Owned => _owned;
    public bool RecoveryBlocked { get; private set; }

    /// <summary>
    /// Processes that exit while being read (InvalidOperationException or ArgumentException) are
    /// left out of the list.
    /// </summary>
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
        // Set after a failed kill in RecoverAsync; cleared only by AllowRecoveryCheck.
        if (RecoveryBlocked) throw new SessionUnavailableException("RECOVERY_BLOCKED", "专用 Illustrator 未能退出，请处理后点击重试失败项 / 恢复");
        // A dead or replaced owned process is forgotten first, so it is neither reused nor kept as
        // owned.
        if (_owned != null && !_owned.MatchesLiveProcess()) { _owned = null; _exclusive = false; }
        // An owned session whose mode does not fit the request is given up, not killed. Example:
        // an exclusive session meets a Shared request, so Relinquish runs. The still-running
        // process then shows up below as external, and the request proceeds with PID 0.
        if (_owned != null && ((request.SessionMode == IllustratorSessionMode.Unattended && !_exclusive && !request.ReadPdfPresets) || (request.SessionMode == IllustratorSessionMode.Shared && _exclusive)))
            Relinquish();
        List<IllustratorIdentity> external = EnumerateProcesses();
        // Any Illustrator this manager does not own makes an unattended export throw WAITING_USER.
        // Shared requests and preset reads go on without an owned process, and the request is
        // stamped with PID 0 and an empty executable.
        if (_owned == null && external.Count > 0)
        {
            if (request.SessionMode == IllustratorSessionMode.Unattended && !request.ReadPdfPresets)
                throw new SessionUnavailableException("WAITING_USER", "等待用户的 Illustrator 关闭；目录扫描继续");
        }
        else if (_owned == null)
        {
            // A launch happens only when nothing is owned and no Illustrator is running in this
            // session.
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
            // A session launched for a Shared request is owned, but CanTerminate stays false.
            _exclusive = request.SessionMode == IllustratorSessionMode.Unattended;
            SessionId = Guid.NewGuid(); AtomicJsonStore.Save(OwnershipPath, _owned);
            _logger.Info($"启动 Illustrator 专用会话 {SessionId} PID={_owned.ProcessId} 独占={_exclusive}");
        }
        request.SessionId = SessionId; request.OwnedProcessId = _owned?.ProcessId ?? 0;
        request.OwnedExecutable = _owned?.Executable ?? ""; request.OwnershipFile = OwnershipPath;
    }

    /// <summary>
    /// Forgets the process without killing it and rotates SessionId, so the next launch writes a
    /// different ownership file. The old file is not touched here.
    /// </summary>
    public void Relinquish()
    {
        if (_owned != null) _logger.Info("不再接管 Illustrator PID=" + _owned.ProcessId);
        _owned = null; _exclusive = false; SessionId = Guid.NewGuid();
    }

    public void AllowRecoveryCheck() => RecoveryBlocked = false;

    /// <summary>
    /// True when the executable sits directly in the directory, or at Support
    /// Files\Contents\Windows\Illustrator.exe below it. Full paths are compared ignoring case and
    /// trailing separators on the directory are trimmed. Example: C:\Apps\Ai\ matches
    /// C:\Apps\Ai\Support Files\Contents\Windows\Illustrator.exe. Malformed paths give false.
    /// </summary>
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

    /// <summary>
    /// Returns true when no owned process is left to wait for. Without a terminable session nothing
    /// may be killed, so it only reports whether any Illustrator remains in this session.
    /// </summary>
    public async Task<bool> RecoverAsync()
    {
        if (!CanTerminate) return EnumerateProcesses().Count == 0;
        var owned = _owned!;
        // If the process already exited or its PID now belongs to another process, it is forgotten
        // and success is reported without killing anything.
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
            // Kill(false) ends this process only, not its children. The wait is capped at 30 s;
            // WaitAsync then throws TimeoutException, which reaches the catch and sets
            // RecoveryBlocked.
            process.Kill(false);
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Relinquish(); return true;
        }
        catch (Exception ex) { RecoveryBlocked = true; _logger.Error("专用 Illustrator 回收失败：" + ex.Message); return false; }
    }

    /// <summary>
    /// Follows the COM registration: the ProgID's CLSID, then that class's LocalServer32 command. A
    /// quoted command yields the text inside the first pair of quotes; otherwise everything up to
    /// and including the first ".exe" is used. Example: C:\Apps\Illustrator.exe -x gives
    /// C:\Apps\Illustrator.exe. A missing key at any step leaves an empty path, which ends in the
    /// same IOException as a file not named Illustrator.exe.
    /// </summary>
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

/// <summary>
/// Code distinguishes WAITING_USER from RECOVERY_BLOCKED without parsing the localized message. As
/// an IOException, it is also caught by plain IOException handlers.
/// </summary>
public sealed class SessionUnavailableException : IOException
{
    public SessionUnavailableException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

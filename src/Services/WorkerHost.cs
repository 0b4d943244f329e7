/*
 * Runs a loop that reads one JSON export request per line from standard input, attaches to a
 * running Illustrator instance over COM, runs a generated ExtendScript for each request and writes
 * JSON results to standard output, one per line. Each request gets a handshake result marked Ready
 * before its script runs, then a result parsed from the script's pipe-separated reply. The
 * sharedInstance flag records whether the Illustrator process may be treated as this worker's own.
 * On exit, an owned instance with no open documents is quit, and the COM reference is released.
 */
using System.IO;
using System.Runtime.InteropServices;
namespace VectorForge.Services;
public static class WorkerHost
{
    public static int Run()
    {
        // The COM object is kept across requests, so only the first request waits to connect;
        // connectedRequest keeps the last request for the ownership check on exit.
        object? app = null;
        ExportRequest? connectedRequest = null;
        // Starting as true means that if no request is processed, the exit path never quits
        // Illustrator.
        var sharedInstance = true;
        using var input = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
        try
        {
            string? line;
            // ReadLine returns null once standard input is closed, which ends the loop normally.
            while ((line = input.ReadLine()) != null)
            {
                ExportRequest? request = null;
                try
                {
                    request = AtomicJsonStore.Deserialize<ExportRequest>(line) ?? throw new IOException("无效请求");
                    connectedRequest = request;
                    // A shutdown request writes no result; the finally block still decides whether
                    // to quit Illustrator.
                    if (request.Shutdown) break;
                    app ??= ConnectToRunningIllustrator();
                    dynamic application = app!;
                    // With no registered process (id 0) or in Shared mode, the instance is never
                    // quit by this worker.
                    sharedInstance = request.OwnedProcessId == 0 || request.SessionMode == IllustratorSessionMode.Shared;
                    var documentCount = Convert.ToInt32(application.Documents.Count);
                    if (request.SessionMode == IllustratorSessionMode.Unattended && request.OwnedProcessId > 0)
                    {
                        var identities = IllustratorSessionManager.CurrentIdentities();
                        var scriptPath = Convert.ToString(application.DoJavaScript("app.path.fsName")) ?? "";
                        // Ownership is accepted only when exactly one Illustrator identity exists,
                        // its process id matches the registered one and the scripting path lies in
                        // the registered executable's directory.
                        if (identities.Count != 1 || identities[0].ProcessId != request.OwnedProcessId || !IllustratorSessionManager.MatchesApplicationDirectory(scriptPath, request.OwnedExecutable!))
                        {
                            sharedInstance = true;
                            ExportResult failed = ExportResult.Failed(request.JobId, "OWNERSHIP_AMBIGUOUS", $"无法确认 COM 会话属于专用进程，已停止接管。登记 PID={request.OwnedProcessId}；当前 PID={string.Join(",", identities.Select(p => p.ProcessId))}；脚本路径={scriptPath}；程序={request.OwnedExecutable}");
                            failed.SharedInstance = true;
                            WriteResult(failed);
                            break;
                        }
                        // Any document already open in a dedicated session is taken as the user
                        // working in it, so the worker reports and stops.
                        if (documentCount > 0)
                        {
                            sharedInstance = true;
                            var failed = ExportResult.Failed(request.JobId, "USER_TAKEOVER", "检测到非任务文档，已视为用户接管；等待 Illustrator 关闭");
                            failed.SharedInstance = true;
                            WriteResult(failed);
                            break;
                        }
                    }
                    else if (documentCount > 0)
                    {
                        // Outside unattended ownership, open documents only mark the instance as
                        // shared, so it is left running on exit.
                        sharedInstance = true;
                    }
                    WriteResult(new ExportResult { JobId = request.JobId, Success = true, IsHandshake = true, SharedInstance = sharedInstance, Stage = "Ready" });
                    var response = Convert.ToString(application.DoJavaScript(request.ReadPdfPresets ? ExtendScriptBuilder.BuildReadPdfPresets() : ExtendScriptBuilder.Build(request))) ?? "";
                    // A SCREEN| reply is checked first, before the preset flag picks the preset or
                    // export parser.
                    var result = response.StartsWith("SCREEN|", StringComparison.Ordinal) ? CollectScreenOutput(request, response) : request.ReadPdfPresets ? ParsePresetsResponse(request.JobId, response) : ParseResponse(request.JobId, response);
                    result.SharedInstance = sharedInstance;
                    result.Stage = ReadStage(request.ProgressPath);
                    WriteResult(result);
                }
                catch (Exception ex)
                {
                    // The request is null when deserialization failed, so the failure carries
                    // Guid.Empty; any exception ends the loop.
                    var failed = ExportResult.Failed(request?.JobId ?? Guid.Empty, "WORKER_EXCEPTION", ex.Message);
                    failed.SharedInstance = sharedInstance;
                    WriteResult(failed);
                    break;
                }
            }
        }
        finally
        {
            if (app != null)
            {
                try
                {
                    dynamic remaining = app;
                    var identities = IllustratorSessionManager.CurrentIdentities();
                    // Quitting requires the same single-process match as at startup, so a second
                    // Illustrator started meanwhile blocks it.
                    if (!sharedInstance && connectedRequest != null && connectedRequest.OwnedProcessId > 0 && identities.Count == 1 && identities[0].ProcessId == connectedRequest.OwnedProcessId)
                    {
                        if (Convert.ToInt32(remaining.Documents.Count) == 0)
                        {
                            WriteResult(new ExportResult { Success = true, ErrorCode = "SESSION_RELEASING" });
                            remaining.Quit();
                        }
                        else
                        {
                            sharedInstance = true;
                            WriteResult(new ExportResult { SharedInstance = true, ErrorCode = "USER_TAKEOVER" });
                        }
                    }
                }
                catch { }
                // The COM reference is released even when the quit check threw, since that catch
                // swallows errors.
                if (Marshal.IsComObject(app)) Marshal.FinalReleaseComObject(app);
            }
        }
        return 0;
    }

    /// <summary>
    /// Unknown or unreadable stage text maps to Opening; for example, "Exporting\n" trims to
    /// Exporting, while "Done" becomes Opening.
    /// </summary>
    internal static string ReadStage(string path)
    {
        try
        {
            var value = File.ReadAllText(path).Trim();
            return value is "Opening" or "Exporting" or "Closing" or "Completed" ? value : "Opening";
        }
        catch { return "Opening"; }
    }
    private static ExportResult CollectScreenOutput(ExportRequest request, string response)
    {
        // The reply has the form SCREEN|escaped-folder, and the slice skips its seven-character
        // prefix.
        var folder = Path.GetFullPath(Uri.UnescapeDataString(response[7..]));
        var expected = Path.GetFullPath(request.WorkingPrefix + "_pixels");
        // Only a pixel-width JPG job may use this path, and the folder must equal WorkingPrefix
        // plus "_pixels" when compared case-insensitively.
        if (request.Kind != ExportKind.Jpg || request.JpgSizing != JpgSizingMode.PixelWidth ||
            !string.Equals(folder, expected, StringComparison.OrdinalIgnoreCase) ||
            !FileSafety.IsPlainPath(folder)) return ExportResult.Failed(request.JobId, "SCREEN_PATH", "像素导出目录不符合任务约定");
        // The search is recursive, skips reparse points and requires exactly one JPG.
        var files = Directory.EnumerateFiles(folder, "*.jpg", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).ToArray();
        if (files.Length != 1 || !FileSafety.IsPlainPath(files[0])) return ExportResult.Failed(request.JobId, "SCREEN_OUTPUT", "像素导出未生成唯一画板 JPG");
        using (var stream = File.OpenRead(files[0]))
        {
            // OnLoad caching decodes the image before the stream is closed; the first frame's
            // width must equal JpgPixelWidth.
            var width = new System.Windows.Media.Imaging.JpegBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0].PixelWidth;
            if (width != request.JpgPixelWidth) return ExportResult.Failed(request.JobId, "PIXEL_WIDTH", "导出宽度不符合像素设置");
        }
        var final = request.WorkingPrefix + ".jpg";
        // File.Move throws if the target exists; Run's catch then reports WORKER_EXCEPTION.
        File.Move(files[0], final);
        // Longer paths are deleted first, so nested folders go before their parents; non-empty
        // folders fail and are skipped.
        foreach (var directory in Directory.EnumerateDirectories(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }).OrderByDescending(p => p.Length))
            try { if (FileSafety.IsPlainPath(directory)) Directory.Delete(directory); } catch { }
        try { Directory.Delete(folder); } catch { }
        return new ExportResult { JobId = request.JobId, Success = true, ArtboardCount = 1, TemporaryOutputs = [final] };
    }
    /// <summary>
    /// Polls every 250 ms; after 115 seconds the exception filter no longer matches, so the
    /// COMException reaches the caller.
    /// </summary>
    internal static object? ConnectToRunningIllustrator()
    {
        CLSIDFromProgID("Illustrator.Application", out Guid clsid);
        var waitTimer = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try { GetActiveObject(ref clsid, IntPtr.Zero, out var application); return application; }
            catch (COMException) when (waitTimer.Elapsed < TimeSpan.FromSeconds(115)) { Thread.Sleep(250); }
        }
    }
    public static void WriteEmergencyFailure(Exception ex) => WriteResult(ExportResult.Failed(Guid.Empty, "WORKER_FATAL", ex.Message));
    private static void WriteResult(ExportResult result)
    {
        // leaveOpen keeps standard output open when this writer is disposed, and AutoFlush sends
        // each line to the reader at once.
        using var output = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false), 4096, true) { AutoFlush = true };
        // Removing line breaks keeps each result on exactly one output line.
        output.WriteLine(AtomicJsonStore.Serialize(result).ReplaceLineEndings(""));
    }
    /// <summary>
    /// Expects OK|count|paths; for example, "OK|2|a%20b.pdf|c.pdf" gives count 2 and outputs "a
    /// b.pdf" and "c.pdf", while "ERR|bad%20file" fails with the message "bad file".
    /// </summary>
    public static ExportResult ParseResponse(Guid jobId, string response)
    {
        var parts = response.Split('|');
        if (parts.Length < 3 || parts[0] != "OK" || !int.TryParse(parts[1], out var count) || count < 1)
            return ExportResult.Failed(jobId, "ILLUSTRATOR_SCRIPT", parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : response);
        return new ExportResult { JobId = jobId, Success = true, ArtboardCount = count, TemporaryOutputs = parts.Skip(2).Where(p => p.Length > 0).Select(Uri.UnescapeDataString).ToList() };
    }

    private static ExportResult ParsePresetsResponse(Guid jobId, string response)
    {
        if (!response.StartsWith("PRESETS|", StringComparison.Ordinal)) return ExportResult.Failed(jobId, "ILLUSTRATOR_PRESETS", "无法读取 Illustrator PDF 预设：" + response);
        // The eight-character PRESETS| prefix is skipped, empty entries are dropped, and names are
        // unescaped and deduplicated case-insensitively, keeping the first spelling.
        var values = response[8..].Split('|', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return new ExportResult { JobId = jobId, Success = true, PdfPresets = values };
    }

    /// <summary>
    /// PreserveSig=false turns failing HRESULTs into exceptions, which is how a missing Illustrator
    /// reaches the retry loop as a COMException.
    /// </summary>
    [DllImport("ole32.dll", PreserveSig = false, CharSet = CharSet.Unicode)] private static extern void CLSIDFromProgID(string progId, out Guid clsid);
    [DllImport("oleaut32.dll", PreserveSig = false)] private static extern void GetActiveObject(ref Guid clsid, nint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object application);
}

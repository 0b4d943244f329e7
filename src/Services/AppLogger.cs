/*
 * Appends timestamped rows to one log file per local day under the data directory, and appends
 * multi-line failure reports to a separate dated text file. Both appends take the same lock, so
 * rows from concurrent threads don't interleave. Write also prunes old logs, at most once per
 * calendar day, and swallows every exception so logging can never break a caller.
 */
namespace VectorForge.Services;
public sealed class AppLogger { private readonly object _gate = new(); private DateTime _lastCleanup; public void Info(string message) => Write("INFO", message); public void Error(string message) => Write("ERROR", message);
 private void Write(string level, string message) { try { AppPaths.EnsureCreated(); string row = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{level}] {message}{Environment.NewLine}";
 // _lastCleanup starts at DateTime.MinValue, so the first write of a process runs the sweep. A log
 // named for a day 31 days ago is deleted, one from exactly 30 days ago is kept, and names that
 // don't parse are skipped.
 lock (_gate) { if (_lastCleanup.Date != DateTime.Today) { _lastCleanup = DateTime.Today; foreach (string file in Directory.EnumerateFiles(AppPaths.LogDirectory, "VectorForge_*.log")) { string name = Path.GetFileNameWithoutExtension(file); int prefixLength = "VectorForge_".Length; if (DateTime.TryParseExact(name[prefixLength..], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) && day < DateTime.Today.AddDays(-30) && FileSafety.IsPlainPath(file)) { try { File.Delete(file); } catch { } } } }
     File.AppendAllText(Path.Combine(AppPaths.LogDirectory, $"VectorForge_{DateTime.Now:yyyy-MM-dd}.log"), row, System.Text.Encoding.UTF8); } } catch { }
 }
 /// <summary>
 /// The path bypasses AppPaths. It uses the same environment variable directly, or the desktop when
 /// that variable is unset, and each day's reports accumulate in one file.
 /// </summary>
 public void WriteFailure(string sourcePath, ExportKind kind, IReadOnlyList<string> errors, IReadOnlyList<string>? notices = null) { try { string path = Path.Combine(Environment.GetEnvironmentVariable("VECTORFORGE_DATA_DIR") ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"VectorForge_导出失败_{DateTime.Now:yyyy-MM-dd}.txt"); var sb = new System.Text.StringBuilder().AppendLine(new string('=', 72)).AppendLine($"时间：{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}").AppendLine($"类型：{kind.ToString().ToUpperInvariant()}").AppendLine($"源文件：{sourcePath}");
  for (int i = 0; i < errors.Count; i++) sb.AppendLine($"第 {i + 1} 次：{errors[i]}");
  foreach (string notice in notices ?? []) sb.AppendLine("记录说明：" + notice); sb.AppendLine("最终状态：三次尝试均失败，已继续处理下一个文件。");
 // If this append fails, the reason goes to the regular log through Error, which itself cannot
 // throw.
 lock (_gate) File.AppendAllText(path, sb.ToString(), System.Text.Encoding.UTF8); } catch (Exception ex) { Error("无法写入桌面失败记录：" + ex.Message); } }
}

// Stand-in for Adobe Illustrator behind the worker process (`VectorForge.exe --worker`, WorkerHost), which cannot run here.
// It speaks the worker's line protocol: an ExportRequest line in, a handshake line and a result line out, request after request until its input closes.
// PDF: an AI saved with PDF compatibility is a PDF, so its bytes become WorkingPrefix.pdf; any other AI fails as the script would.
// Presets: the names of the *.joboptions files in the folder that VECTORFORGE_STANDIN_PRESETS names. JPG: no renderer here.
using System.Text.RegularExpressions;
using VectorForge;
using VectorForge.Services;

string? line;
while ((line = Console.ReadLine()) != null)
{
    var request = AtomicJsonStore.Deserialize<ExportRequest>(line)!;
    if (request.Shutdown) break;
    Write(new ExportResult { JobId = request.JobId, Success = true, IsHandshake = true, Stage = "Ready" });
    var folder = Environment.GetEnvironmentVariable("VECTORFORGE_STANDIN_PRESETS");
    var presets = string.IsNullOrEmpty(folder) ? [] : Directory.GetFiles(folder, "*.joboptions").Select(Path.GetFileNameWithoutExtension).ToList();
    var result = request.ReadPdfPresets ? new ExportResult { JobId = request.JobId, Success = true, PdfPresets = presets! }
        : WorkerHost.ParseResponse(request.JobId, Export(request, presets!));
    Write(result);
}

static string Export(ExportRequest request, List<string> presets)
{
    if (request.Kind == ExportKind.Jpg) return Error("Error: Illustrator 替身没有渲染器，无法导出 JPG");
    if (request.PdfPreset.Length > 0 && !presets.Contains(request.PdfPreset)) return Error("PDF_PRESET_NOT_FOUND: Illustrator 中找不到所选预设：" + request.PdfPreset);
    var bytes = File.ReadAllBytes(request.SourcePath);
    var text = System.Text.Encoding.Latin1.GetString(bytes);
    if (!text.StartsWith("%PDF-", StringComparison.Ordinal)) return Error("Error: 无法打开此文件（非 PDF 兼容的 AI）");
    var target = request.WorkingPrefix + ".pdf";
    File.WriteAllBytes(target, bytes);
    return "OK|" + Math.Max(1, Regex.Count(text, @"/Type\s*/Page(?!s)")) + "|" + Uri.EscapeDataString(target);
}

static string Error(string message) => "ERR|" + Uri.EscapeDataString(message);
static void Write(ExportResult result) { Console.WriteLine(AtomicJsonStore.Serialize(result).ReplaceLineEndings("")); Console.Out.Flush(); }

/*
 * Data carriers for one export job: the request with its source and working paths, image and PDF
 * settings and session fields, and the result with success, error details and produced outputs.
 * Two small records pair a file's length with its UTC modification time and summarize a job's
 * state.
 */
namespace VectorForge;
public sealed class ExportRequest
{
    public Guid JobId { get; set; } = Guid.NewGuid(); public required ExportKind Kind { get; set; } public int Attempt { get; set; }
    public required string SourcePath { get; set; } public required string WorkingPrefix { get; set; } public required string OwnershipFile { get; set; }
    /// <summary>
    /// Unless the caller overrides them, JPG output defaults to 5000 pixels wide at 150 DPI and
    /// quality 80, and the PDF preset is empty.
    /// </summary>
    public int JpgPixelWidth { get; set; } = 5000; public JpgSizingMode JpgSizing { get; set; } public int JpgDpi { get; set; } = 150; public int JpgQuality { get; set; } = 80; public string PdfPreset { get; set; } = "";
    public string OwnedExecutable { get; set; } = ""; public int OwnedProcessId { get; set; }
    public IllustratorSessionMode SessionMode { get; set; } public Guid SessionId { get; set; } public string ProgressPath { get; set; } = ""; public bool Shutdown { get; set; } public bool ReadPdfPresets { get; set; }
}
public sealed class ExportResult
{
    public bool IsHandshake { get; set; } public bool SharedInstance { get; set; } public Guid JobId { get; set; } public bool Success { get; set; } public bool SafeToCleanup { get; set; } = true; public string Stage { get; set; } = "Opening"; public int ArtboardCount { get; set; }
    public string? ErrorCode { get; set; } public string? ErrorMessage { get; set; } public List<string> TemporaryOutputs { get; set; } = []; public List<string> PdfPresets { get; set; } = [];
    /// <summary>
    /// The result keeps its initializer defaults, so it still reports SafeToCleanup true, Stage
    /// "Opening" and empty output and preset lists.
    /// </summary>
    public static ExportResult Failed(Guid id, string code, string message) => new() { JobId = id, Success = false, ErrorCode = code, ErrorMessage = message };
}
public sealed record FileSnapshot(long Length, DateTime ModifiedUtc);
public sealed record JobStatus(ExportKind Kind, string State, int Pending, string LastResult);

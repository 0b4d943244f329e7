/*
 * Holds one failed export's state: source path and kind, an attempt count starting at 3, stage,
 * error messages, next retry time, the source file's size and write time, and a note path.
 */
namespace VectorForge.Services;

public sealed class FailureState
{
    public string SourcePath { get; set; } = "";
    public ExportKind Kind { get; set; }
    public int Attempts { get; set; } = 3;
    public string Stage { get; set; } = "";
    public List<string> Errors { get; set; } = new();
    public DateTimeOffset NextAttemptUtc { get; set; }
    public long Length { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public string NotePath { get; set; } = "";
}

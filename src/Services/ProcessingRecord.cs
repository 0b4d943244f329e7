/*
 * Immutable log entry: time, export kind, path and reason.
 */
namespace VectorForge.Services;

public sealed record ProcessingRecord(DateTimeOffset Time, ExportKind Kind, string Path, string Reason);

/*
 * Plain containers for persisted monitoring state: open and settled failures, abandoned work,
 * failure notes, cached output checks, missing-since times and cleanup lists.
 */
namespace VectorForge.Services;
/// <summary>
/// Every dictionary compares keys ignoring case, so keys that differ only in letter case share one
/// entry.
/// </summary>
public sealed class MonitorState
{
    public Dictionary<string, FailureState> OpenFailures { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<AbandonedWork> Abandoned { get; set; } = new();
    public Dictionary<string, string> FailureNotes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, OutputStamp> OutputChecks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, FailureState> Failures { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTimeOffset> MissingSince { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<string>> Cleanup { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
public sealed class AbandonedWork
{
    public List<string> Paths { get; set; } = new();
    public List<IllustratorIdentity> Blockers { get; set; } = new();
}

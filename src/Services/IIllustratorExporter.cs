/*
 * Defines the export contract (request, timeout, cancellation token in; result out), plus a plain
 * holder pairing a process id, start time, session id and executable path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VectorForge.Services;

public sealed class OwnedIllustrator
{
    public int ProcessId { get; set; }
    public DateTime StartedUtc { get; set; }
    public Guid SessionId { get; set; }
    public string Executable { get; set; } = "";
}

public interface IIllustratorExporter
{
    Task<ExportResult> ExportAsync(ExportRequest request, TimeSpan timeout, CancellationToken cancellationToken);
}

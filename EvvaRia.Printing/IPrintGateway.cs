/*
 * Contract for remote print work: claim a job for a named printer, download its bytes, and report
 * readiness, status, consumption and a result, each call authenticated by a credential.
 */
namespace EvvaRia.Printing;

public interface IPrintGateway
{
    /// <summary>
    /// A null claim means no job was handed out.
    /// </summary>
    Task<PrintJobClaim?> ClaimAsync(PrintCredential credential, string printerName, CancellationToken ct);
    Task<byte[]> DownloadAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct);
    Task<PrintAgentStatus> ReadyAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct);
    Task<PrintAgentStatus> StatusAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct);
    Task ConsumeAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct);
    Task<PrintAgentStatus> ResultAsync(PrintCredential credential, PrintJobClaim job, string status, CancellationToken ct);
}

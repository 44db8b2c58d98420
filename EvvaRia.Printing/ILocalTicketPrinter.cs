/*
 * Checks a named local printer, prepares content into tickets for an expected page count, and
 * submits them under a job id.
 */
namespace EvvaRia.Printing;

public interface ILocalTicketPrinter
{
    bool IsAvailable(string printerName);
    Task<IPreparedTickets> PrepareAsync(byte[] content, int expectedPages, CancellationToken cancellationToken);
    Task SubmitAsync(string printerName, Guid jobId, IPreparedTickets tickets);
}

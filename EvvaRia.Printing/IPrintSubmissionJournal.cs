/*
 * Journals local submissions per job id: a begin attempt that reports success as a bool, a
 * completion recording Submitted or Unknown, and a nullable outcome read back.
 */
namespace EvvaRia.Printing;

public enum LocalPrintOutcome
{
    Submitted,
    Unknown
}

public interface IPrintSubmissionJournal
{
    Task<bool> TryBeginAsync(Guid jobId, CancellationToken cancellationToken);
    Task CompleteAsync(Guid jobId, LocalPrintOutcome outcome, CancellationToken cancellationToken);
    Task<LocalPrintOutcome?> ReadOutcomeAsync(Guid jobId, CancellationToken cancellationToken);
}

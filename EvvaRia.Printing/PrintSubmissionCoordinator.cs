/*
 * Runs the authorize-then-spool step for a job only when the journal's TryBeginAsync accepts its
 * id, and records the result with CompleteAsync. When the journal refuses, the stored outcome is
 * returned instead of running the step again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvvaRia.Printing;

public sealed class PrintSubmissionCoordinator
{
    private readonly IPrintSubmissionJournal _journal;

    public PrintSubmissionCoordinator(IPrintSubmissionJournal journal)
    {
        _journal = journal;
    }

    public async Task<LocalPrintOutcome> SubmitOnceAsync(
        Guid jobId,
        Func<CancellationToken, Task> authorizeSubmit,
        Func<Task> spool,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfEqual(jobId, Guid.Empty);
        ArgumentNullException.ThrowIfNull(authorizeSubmit);
        ArgumentNullException.ThrowIfNull(spool);
        if (!await _journal.TryBeginAsync(jobId, cancellationToken).ConfigureAwait(false))
        {
            // A missing stored outcome falls back to Unknown.
            return await _journal.ReadOutcomeAsync(jobId, cancellationToken).ConfigureAwait(false) ?? LocalPrintOutcome.Unknown;
        }

        // Stays Unknown unless both authorization and spooling finish, so a throw from either, or
        // cancellation between them, is journaled as Unknown.
        LocalPrintOutcome outcome = LocalPrintOutcome.Unknown;
        try
        {
            await authorizeSubmit(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            await spool().ConfigureAwait(false);
            outcome = LocalPrintOutcome.Submitted;
            return outcome;
        }
        finally
        {
            // Always record the outcome, also after local cancellation.
            await _journal.CompleteAsync(jobId, outcome, CancellationToken.None).ConfigureAwait(false);
        }
    }
}

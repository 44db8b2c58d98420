/*
 * Runs one poll cycle of a print agent. It claims a job from the gateway, checks it against the
 * workstation binding and a clock derived from the server's time, then downloads and verifies the
 * ticket and prepares it on the local printer. It then waits for the gateway to authorize the job
 * and submits it through the journal-backed coordinator. A busy flag refuses overlapping polls on
 * the same instance. A failure after a valid claim is reported back with a status that separates
 * "not submitted" from "possibly printed".
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvvaRia.Printing;

public sealed class PrintAgentWorker
{
    private readonly IPrintGateway _gateway;
    private readonly PrintBinding _binding;
    private readonly PrintCredential _credential;
    private readonly string _printerName;
    private readonly ILocalTicketPrinter _printer;
    private readonly IPrintSubmissionJournal _journal;
    private readonly TimeProvider _clock;
    /// <summary>
    /// 1 while a poll is running and 0 otherwise; it is changed only through Interlocked and
    /// Volatile calls.
    /// </summary>
    private int _busy;

    public PrintAgentWorker(
        IPrintGateway gateway,
        PrintBinding binding,
        PrintCredential credential,
        string printerName,
        ILocalTicketPrinter printer,
        IPrintSubmissionJournal journal,
        TimeProvider? timeProvider = null)
    {
        _gateway = gateway;
        _binding = binding;
        _credential = credential;
        _printerName = printerName;
        _printer = printer;
        _journal = journal;
        _clock = timeProvider ?? TimeProvider.System;
    }

    public async Task<PrintPollOutcome> PollOnceAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Atomically swaps 0 for 1, so a second concurrent caller sees 1 and gets Busy without
        // calling the gateway.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return PrintPollOutcome.Busy;
        }

        try
        {
            return await ProcessAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    private async Task<PrintPollOutcome> ProcessAsync(CancellationToken cancellationToken)
    {
        _binding.Validate();
        if (!_printer.IsAvailable(_printerName))
        {
            return PrintPollOutcome.PrinterUnavailable;
        }

        // Taken before the claim request, so the elapsed time later added to the server's time
        // also covers that request's round trip.
        long started = _clock.GetTimestamp();
        PrintJobClaim? job = await _gateway.ClaimAsync(_credential, _printerName, cancellationToken).ConfigureAwait(false);
        if (job is null)
        {
            return PrintPollOutcome.Idle;
        }
        if (job.ClaimId == Guid.Empty)
        {
            throw new InvalidOperationException("De printopdracht heeft geen geldige claim.");
        }

        // Trusted time is the server's reported time plus locally measured elapsed time, so the
        // local wall clock plays no part in expiry. If the server said T and 3 s have passed
        // locally, this returns T + 3 s.
        DateTimeOffset CurrentTrustedTime() => job!.ServerNow + _clock.GetElapsedTime(started);

        PrintContract.Validate(job.Artifact, _binding, CurrentTrustedTime());
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancels all later work at the artifact's expiry on the trusted clock; with 40 s left,
        // the token fires after 40 s.
        lifetime.CancelAfter(job.Artifact.ExpiresAt - CurrentTrustedTime());
        CancellationToken token = lifetime.Token;
        // Decides whether a failure is reported as Unknown, meaning paper may have printed, or as
        // FailedBeforeSubmit.
        bool submissionAttempted = false;

        try
        {
            byte[] content = await _gateway.DownloadAsync(_credential, job, token).ConfigureAwait(false);
            PrintContract.ValidateContent(job.Artifact, content);
            using IPreparedTickets prepared = await _printer.PrepareAsync(
                content,
                job.Artifact.PageCount,
                token).ConfigureAwait(false);

            await _gateway.ReadyAsync(_credential, job, token).ConfigureAwait(false);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Checked again on each pass because the artifact can expire while waiting for
                // authorization.
                PrintContract.Validate(job.Artifact, _binding, CurrentTrustedTime());
                PrintAgentStatus status = await _gateway.StatusAsync(_credential, job, token).ConfigureAwait(false);
                if (status.Status == "Authorized")
                {
                    break;
                }
                // Only Prepared keeps the loop polling.
                if (status.Status != "Prepared")
                {
                    return status.Status == "Submitting" || status.Status == "Unknown"
                        ? PrintPollOutcome.Unknown
                        : PrintPollOutcome.NotSubmitted;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(250), _clock, token).ConfigureAwait(false);
            }

            // Checked again because preparing the tickets and waiting for authorization take time.
            if (!_printer.IsAvailable(_printerName))
            {
                throw new InvalidOperationException("De gekozen printer is niet beschikbaar.");
            }
            PrintContract.Validate(job.Artifact, _binding, CurrentTrustedTime());
            // Set before the coordinator runs, so any exception from here on is reported as
            // Unknown rather than FailedBeforeSubmit.
            submissionAttempted = true;
            // ConsumeAsync and then SubmitAsync run only if the journal accepts the JobId. The
            // spool lambda receives no token.
            LocalPrintOutcome result = await new PrintSubmissionCoordinator(_journal).SubmitOnceAsync(
                job.Artifact.JobId,
                authorizationToken => _gateway.ConsumeAsync(_credential, job, authorizationToken),
                () => _printer.SubmitAsync(_printerName, job.Artifact.JobId, prepared),
                token).ConfigureAwait(false);
            await ReportBestEffortAsync(job, result.ToString()).ConfigureAwait(false);
            // Any other outcome, including one read back from an earlier attempt, maps to Unknown.
            return result == LocalPrintOutcome.Submitted
                ? PrintPollOutcome.Submitted
                : PrintPollOutcome.Unknown;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Also reached when the lifetime token fires at expiry; in that case an outcome is
            // returned, while caller cancellation is rethrown below.
            await ReportBestEffortAsync(
                job,
                submissionAttempted
                    ? "Unknown"
                    : "FailedBeforeSubmit").ConfigureAwait(false);

            // Propagate cancellation/shutdown
            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            return submissionAttempted ? PrintPollOutcome.Unknown : PrintPollOutcome.NotSubmitted;
        }
    }

    /// <summary>
    /// Uses its own 5 s timeout, independent of the poll's tokens, so a status is still sent after
    /// cancellation; any failure to send is swallowed.
    /// </summary>
    private async Task ReportBestEffortAsync(PrintJobClaim job, string status)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
        try { await _gateway.ResultAsync(_credential, job, status, timeout.Token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }
}

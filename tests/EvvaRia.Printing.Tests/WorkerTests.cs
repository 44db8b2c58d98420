/*
 * Tests PrintAgentWorker's single poll and PrinterConnectionRunner's loop using fakes. The Worker
 * helper builds a one-page job for the shared binding, a fake gateway that answers every status
 * poll with the given server status, a fake printer, and a journal in a new temporary directory.
 * The runner test feeds a queue of poll results and records the reported states and the requested
 * waits instead of sleeping.
 */
namespace EvvaRia.Printing.Tests;

public class WorkerTests
{
    private static (FakeGateway Gateway, FakePrinter Printer, PrintAgentWorker Worker) Worker(string serverStatus, bool printerAvailable = true, TaskCompletionSource<bool>? holdClaim = null)
    {
        var content = TestPdf.Create(1);
        var now = DateTimeOffset.UtcNow;
        var gateway = new FakeGateway(new PrintJobClaim(PrintContractTests.Artifact(content, 1, now), Guid.NewGuid(), now), content, serverStatus, holdClaim);
        var printer = new FakePrinter(printerAvailable);
        var journal = new Windows.ProtectedPrintWorkplace(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), PrintContractTests.Binding);
        return (gateway, printer, new PrintAgentWorker(gateway, PrintContractTests.Binding, PrintContractTests.Credential, "Bonprinter", printer, journal));
    }

    [Theory]
    [InlineData("Submitting", PrintPollOutcome.Unknown)]
    [InlineData("Unknown", PrintPollOutcome.Unknown)]
    [InlineData("Cancelled", PrintPollOutcome.NotSubmitted)]
    public async Task A_server_status_other_than_authorized_prints_nothing(string serverStatus, PrintPollOutcome expected)
    {
        var (_, printer, worker) = Worker(serverStatus);
        Assert.Equal(expected, await worker.PollOnceAsync(CancellationToken.None));
        // None of these statuses leads to a print: Cancelled maps to NotSubmitted, while
        // Submitting and Unknown stay Unknown.
        Assert.Equal(0, printer.Submitted);
    }

    [Fact]
    public async Task An_overlapping_poll_is_busy_and_a_missing_printer_claims_nothing()
    {
        var hold = new TaskCompletionSource<bool>();
        var (_, _, worker) = Worker("Authorized", holdClaim: hold);
        var first = worker.PollOnceAsync(CancellationToken.None);
        // The first poll is parked inside ClaimAsync, so the second finds the worker busy and
        // returns at once; the timeout stops a hang from stalling the test.
        Assert.Equal(PrintPollOutcome.Busy, await worker.PollOnceAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)));
        hold.SetResult(true);
        Assert.Equal(PrintPollOutcome.Submitted, await first);

        var (gateway, _, offline) = Worker("Authorized", printerAvailable: false);
        Assert.Equal(PrintPollOutcome.PrinterUnavailable, await offline.PollOnceAsync(CancellationToken.None));
        // Printer availability is checked before the portal is asked for a job.
        Assert.False(gateway.Claimed);
    }

    [Fact]
    public async Task The_runner_maps_outcomes_to_states_and_waits_by_outcome_and_failure()
    {
        using var stop = new CancellationTokenSource();
        var polls = new Queue<Func<PrintPollOutcome>>([
            () => PrintPollOutcome.Submitted, () => PrintPollOutcome.Idle, () => PrintPollOutcome.Unknown,
            () => throw new PrintTransportException(503), () => throw new PrintTransportException(401),
            () => throw new PrintTransportException(400)]);
        var reports = new List<PrinterConnectionStatus>();
        var waits = new List<int>();
        var running = PrinterConnectionRunner.RunAsync(
            _ => Task.Run(polls.Dequeue()),
            reports.Add,
            stop.Token,
            (interval, _) =>
            {
                waits.Add((int)interval.TotalSeconds);
                if (polls.Count == 0) stop.Cancel();
                return Task.CompletedTask;
            });
        Assert.True(await PrinterConnectionRunner.WaitForStopAsync(running, stop.Token));

        // A submitted job is followed by a 4-second wait; Idle, Unknown and the 503 and 401
        // failures by 30 seconds each; the 400 failure ends the loop with no wait.
        Assert.Equal([4, 30, 30, 30, 30], waits);
        // The loop first reports Reconnecting; a 503 goes back to Reconnecting, a 401 blocks
        // authorization and a 400 faults.
        Assert.Equal([
            new(PrinterConnectionState.Reconnecting),
            new(PrinterConnectionState.Connected, PrintPollOutcome.Submitted),
            new(PrinterConnectionState.Connected, PrintPollOutcome.Idle),
            new(PrinterConnectionState.Connected, PrintPollOutcome.Unknown),
            new(PrinterConnectionState.Reconnecting),
            new(PrinterConnectionState.AuthorizationBlocked),
            new PrinterConnectionStatus(PrinterConnectionState.Faulted)], reports);
    }

    [Fact]
    public async Task Waiting_for_stop_is_clean_after_cancellation_and_false_after_an_expected_failure()
    {
        using var stop = new CancellationTokenSource();
        stop.Cancel();
        // A run that was already cancelled counts as a clean stop, while a 500 transport failure
        // makes WaitForStopAsync return false.
        Assert.True(await PrinterConnectionRunner.WaitForStopAsync(Task.FromCanceled(stop.Token), stop.Token));
        Assert.False(await PrinterConnectionRunner.WaitForStopAsync(Task.FromException(new PrintTransportException(500)), CancellationToken.None));
    }
}

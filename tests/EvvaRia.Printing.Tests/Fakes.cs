/*
 * Provides in-memory doubles for the portal, the ticket printer and startup registration, so
 * worker and installation tests run without a network, a spooler or the registry. FakeGateway
 * records that a claim began. It can keep ClaimAsync waiting on a TaskCompletionSource, which lets
 * a test start a second poll while the first is still inside the claim. FakePrinter serves as its
 * own prepared-ticket set and counts submissions, and FakeStartup remembers at most one enabled
 * executable.
 */
namespace EvvaRia.Printing.Tests;

/// <summary>A portal that hands out one job and answers every status poll with the same status.</summary>
internal sealed class FakeGateway(PrintJobClaim? job, byte[] content, string serverStatus, TaskCompletionSource<bool>? holdClaim = null) : IPrintGateway
{
    public bool Claimed { get; private set; }

    public async Task<PrintJobClaim?> ClaimAsync(PrintCredential credential, string printerName, CancellationToken ct)
    {
        // This is set before the hold is awaited, so a test can see that the claim began while it
        // is still held.
        Claimed = true;
        if (holdClaim is not null) await holdClaim.Task;
        return job;
    }

    public Task<byte[]> DownloadAsync(PrintCredential credential, PrintJobClaim claim, CancellationToken ct) => Task.FromResult(content);
    public Task<PrintAgentStatus> ReadyAsync(PrintCredential credential, PrintJobClaim claim, CancellationToken ct) => Task.FromResult(new PrintAgentStatus("Prepared", null));
    public Task<PrintAgentStatus> StatusAsync(PrintCredential credential, PrintJobClaim claim, CancellationToken ct) => Task.FromResult(new PrintAgentStatus(serverStatus, null));
    public Task ConsumeAsync(PrintCredential credential, PrintJobClaim claim, CancellationToken ct) => Task.CompletedTask;
    public Task<PrintAgentStatus> ResultAsync(PrintCredential credential, PrintJobClaim claim, string status, CancellationToken ct) => Task.FromResult(new PrintAgentStatus(status, null));
}

internal sealed class FakePrinter(bool available) : ILocalTicketPrinter, IPreparedTickets
{
    public int Submitted { get; private set; }
    public bool IsAvailable(string printerName) => available;
    public Task<IPreparedTickets> PrepareAsync(byte[] content, int expectedPages, CancellationToken cancellationToken) => Task.FromResult<IPreparedTickets>(this);
    public Task SubmitAsync(string printerName, Guid jobId, IPreparedTickets tickets) { Submitted++; return Task.CompletedTask; }
    public void Dispose() { }
}

internal sealed class FakeStartup : Windows.IPrinterStartupRegistration
{
    public string? Enabled { get; private set; }
    public bool IsEnabled(string executable) => Enabled == executable;
    /// <summary>
    /// Disabling clears the value whichever executable is passed.
    /// </summary>
    public void SetEnabled(string executable, bool enabled) => Enabled = enabled ? executable : null;
}

/*
 * End-to-end tests against the portal counter. Each starts from a newly paired workplace made by
 * Counter.PairAsync and then makes real gateway calls. The print test runs the worker through
 * PrinterConnectionRunner, with the Windows PDF ticket printer, until it reports a submitted job.
 * It then checks both the local journal and the server's status.
 */
using EvvaRia.Printing.Windows;

namespace EvvaRia.Printing.Tests;

public class PortalTests
{
    [Fact]
    public async Task Pairing_with_a_counter_code_saves_a_profile_that_reads_back()
    {
        var (gateway, paired, catalog, _) = await Counter.PairAsync();
        using (gateway)
        {
            Assert.Equal(PrintContract.TestOrigin, paired.Binding.Origin);
            var profile = catalog.ReadActive()!.ReadProfile()!;
            Assert.Equal(paired.Binding, profile.Binding);
            Assert.Equal(paired.Credential.Secret, profile.Credential.Secret);
            Assert.Equal(("Testvereniging", "Balie 1", "Bonprinter"), (profile.OrganizationName, profile.WorkplaceName, profile.PrinterName));
        }
    }

    [Fact]
    public async Task A_connected_helper_prints_an_authorized_job_and_journals_it()
    {
        var (gateway, paired, _, store) = await Counter.PairAsync();
        using var _ = gateway;
        await gateway.ActivateAsync(paired.Credential, CancellationToken.None);
        var job = await Counter.PostAsync("jobs", new { agentId = paired.Binding.AgentId, pageCount = 2, pdf = TestPdf.Create(2) });
        var jobId = job.GetProperty("jobId").GetGuid();

        // One sixty-second limit covers the status wait, the authorization and the wait for the
        // printed report.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var printed = new TaskCompletionSource<bool>();
        var worker = new PrintAgentWorker(gateway, paired.Binding, paired.Credential, "Bonprinter", new WindowsPdfTicketPrinter(), store);
        var running = PrinterConnectionRunner.RunAsync(worker.PollOnceAsync, update =>
        {
            // Only the Connected state together with a Submitted outcome means the job reached the
            // printer.
            if (update == new PrinterConnectionStatus(PrinterConnectionState.Connected, PrintPollOutcome.Submitted)) printed.TrySetResult(true);
        }, stop.Token);

        while (await Counter.JobStatusAsync(jobId) != "Prepared") await Task.Delay(100, stop.Token);
        // The job is authorized only once the server shows it as Prepared.
        await Counter.PostAsync($"jobs/{jobId:D}/authorize");
        await printed.Task.WaitAsync(stop.Token);
        stop.Cancel();
        // A stop by cancellation counts as clean, so WaitForStopAsync gives true.
        Assert.True(await PrinterConnectionRunner.WaitForStopAsync(running, stop.Token));

        Assert.Equal(LocalPrintOutcome.Submitted, await store.ReadOutcomeAsync(jobId, CancellationToken.None));
        Assert.Equal("Submitted", await Counter.JobStatusAsync(jobId));
    }

    [Fact]
    public async Task Another_workplace_leaves_no_active_binding()
    {
        var (gateway, _, catalog, _) = await Counter.PairAsync();
        gateway.Dispose();
        catalog.DeactivateLocalBinding();
        // Deactivating the local binding leaves ReadActive with nothing to return.
        Assert.Null(catalog.ReadActive());
    }

    [Fact]
    public async Task A_revoked_pairing_is_refused_on_activation()
    {
        var (gateway, paired, _, _) = await Counter.PairAsync();
        using var _ = gateway;
        await gateway.ActivateAsync(paired.Credential, CancellationToken.None);
        await Counter.PostAsync($"agents/{paired.Binding.AgentId:D}/revoke");

        var refused = await Assert.ThrowsAsync<PrintTransportException>(() => gateway.ActivateAsync(paired.Credential, CancellationToken.None));
        // Once the agent is revoked, activating with the same credential fails with 403.
        Assert.Equal(403, refused.StatusCode);
    }
}

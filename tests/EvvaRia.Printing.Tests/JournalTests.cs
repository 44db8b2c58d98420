/*
 * Tests the protected journal of one workplace binding and the profile catalog. SubmitOnceAsync
 * runs a preparation step and then a spooling step for a job id, and the journal decides whether
 * spooling happens at all. Journal files written under one binding cannot be decrypted under
 * another, and the catalog is tied to one origin.
 */
using System.IO;
using System.Security.Cryptography;
using EvvaRia.Printing.Windows;

// Mono makes the user's ProtectedData key on first use with no lock between threads, so on a new
// machine test classes that protect in parallel could end up with different keys.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvaRia.Printing.Tests;

public class JournalTests
{
    private static string NewDirectory() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task A_repeated_job_id_never_prints_twice()
    {
        var coordinator = new PrintSubmissionCoordinator(new ProtectedPrintWorkplace(NewDirectory(), PrintContractTests.Binding));
        var jobId = Guid.NewGuid();
        var spooled = 0;
        for (var attempt = 0; attempt < 2; attempt++)
            Assert.Equal(LocalPrintOutcome.Submitted, await coordinator.SubmitOnceAsync(jobId, _ => Task.CompletedTask, () => { spooled++; return Task.CompletedTask; }));
        Assert.Equal(1, spooled);
    }

    [Fact]
    public async Task A_cancellation_before_spooling_records_unknown_and_the_outcome_is_written_once()
    {
        var journal = new ProtectedPrintWorkplace(NewDirectory(), PrintContractTests.Binding);
        var jobId = Guid.NewGuid();
        using var cancel = new CancellationTokenSource();
        var spooled = false;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new PrintSubmissionCoordinator(journal).SubmitOnceAsync(
            jobId, _ => { cancel.Cancel(); return Task.CompletedTask; }, () => { spooled = true; return Task.CompletedTask; }, cancel.Token));

        Assert.False(spooled);
        // A job that began but never reached the spool step reads back as Unknown.
        Assert.Equal(LocalPrintOutcome.Unknown, await journal.ReadOutcomeAsync(jobId, CancellationToken.None));
        await journal.CompleteAsync(jobId, LocalPrintOutcome.Unknown, CancellationToken.None);
        // An outcome can be completed only once; a second completion, even with a different value,
        // throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => journal.CompleteAsync(jobId, LocalPrintOutcome.Submitted, CancellationToken.None));
    }

    [Fact]
    public async Task A_journal_cannot_be_read_with_another_binding()
    {
        var directory = NewDirectory();
        await new ProtectedPrintWorkplace(directory, PrintContractTests.Binding).TryBeginAsync(Guid.NewGuid(), CancellationToken.None);
        var written = Directory.GetFiles(directory, "*.protected").Single();
        var other = new ProtectedPrintWorkplace(directory, PrintContractTests.Binding with { AgentId = Guid.NewGuid() });
        await other.TryBeginAsync(Guid.NewGuid(), CancellationToken.None);
        // Overwriting the second binding's file with the first one's makes the next read meet data
        // protected under another binding.
        File.Copy(written, Directory.GetFiles(directory, "*.protected").Single(file => file != written), true);

        await Assert.ThrowsAnyAsync<CryptographicException>(() => other.ReadOutcomeAsync(Guid.NewGuid(), CancellationToken.None));
    }

    [Fact]
    public void The_catalog_refuses_a_binding_of_another_origin()
    {
        var directory = NewDirectory();
        var production = PrintContractTests.Binding with { Origin = PrintContract.ProductionOrigin };
        var profile = new LocalPrintProfile(production, PrintContractTests.Credential, "Organisatie", "Balie", "Bonprinter", true);
        // A catalog made without an origin argument refuses this production binding.
        Assert.Throws<ArgumentException>(() => new PrintWorkplaceCatalog(directory).Save(profile));

        new PrintWorkplaceCatalog(directory, PrintContract.ProductionOrigin).Save(profile);
        // A profile saved for production is not read back by a catalog set to the test origin; the
        // refusal surfaces as an IOException.
        Assert.Throws<IOException>(() => new PrintWorkplaceCatalog(directory, PrintContract.TestOrigin).ReadActive());
    }
}

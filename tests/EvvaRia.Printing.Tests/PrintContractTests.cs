/*
 * Checks how PrintContract validates job artifacts, their content bytes and the portal origin.
 * Binding and Credential are shared fixtures that the other test classes also use. Artifact builds
 * an artifact that matches the binding, expires sixty seconds after createdAt, and carries the
 * length and upper-case hex SHA-256 of the given bytes.
 */
using System.Security.Cryptography;

namespace EvvaRia.Printing.Tests;

public class PrintContractTests
{
    internal static readonly PrintBinding Binding = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), PrintContract.TestOrigin);
    /// <summary>
    /// A secret of 43 characters; the gateway tests set a much shorter one to see it refused.
    /// </summary>
    internal static readonly PrintCredential Credential = new(new string('a', 43));

    internal static PrintArtifact Artifact(byte[] content, int pages, DateTimeOffset createdAt) => new(
        PrintContract.Protocol, PrintContract.Audience, Binding.OrganizationId, Binding.DeviceId, Binding.AgentId,
        Guid.NewGuid(), Guid.NewGuid(), 1, createdAt, createdAt.AddSeconds(60), content.Length,
        Convert.ToHexString(SHA256.HashData(content)), pages, PrintContract.TestOrigin);

    [Fact]
    public void Validate_accepts_the_bound_job_and_refuses_any_mismatch_or_expiry()
    {
        var now = DateTimeOffset.UtcNow;
        var artifact = Artifact(TestPdf.Create(1), 1, now.AddSeconds(-1));
        PrintContract.Validate(artifact, Binding, now);

        // Each entry changes one field: the audience, agent or origin, a creation time in the
        // future, expiry at or before now, a lifetime over sixty seconds, one page too many, or a
        // hash that is not hex.
        PrintArtifact[] refused =
        [
            artifact with { Audience = "another-printer" },
            artifact with { AgentId = Guid.NewGuid() },
            artifact with { Origin = PrintContract.ProductionOrigin },
            artifact with { CreatedAt = now.AddSeconds(1) },
            artifact with { ExpiresAt = now },
            artifact with { ExpiresAt = artifact.CreatedAt.AddSeconds(61) },
            artifact with { PageCount = PrintContract.MaximumPages + 1 },
            artifact with { Sha256Hex = new string('g', 64) },
        ];
        foreach (var job in refused)
            Assert.Throws<InvalidOperationException>(() => PrintContract.Validate(job, Binding, now));
        // An empty device id in the binding is a caller error, thrown as ArgumentException, not a
        // refused job.
        Assert.Throws<ArgumentException>(() => PrintContract.Validate(artifact, Binding with { DeviceId = Guid.Empty }, now));
    }

    [Fact]
    public void ValidateContent_refuses_bytes_that_differ_from_the_artifact()
    {
        var content = TestPdf.Create(1);
        var artifact = Artifact(content, 1, DateTimeOffset.UtcNow);
        PrintContract.ValidateContent(artifact, content);

        var altered = (byte[])content.Clone();
        // Flipping one bit near the end keeps the length the same, so only the hash comparison can
        // catch the change.
        altered[altered.Length - 2] ^= 1;
        Assert.Throws<InvalidOperationException>(() => PrintContract.ValidateContent(artifact, altered));
    }

    [Fact]
    public void RequireOrigin_gives_the_canonical_origin_and_refuses_anything_but_the_two_https_hosts()
    {
        // Upper-case host letters and a missing trailing slash are normalised, and the shared
        // canonical instance is returned.
        Assert.Same(PrintContract.TestOrigin, PrintContract.RequireOrigin(new Uri("https://TEST.print-portal.example/")));
        Assert.Same(PrintContract.ProductionOrigin, PrintContract.RequireOrigin(new Uri("https://print-portal.example")));
        foreach (var origin in new[] { "http://print-portal.example/", "https://print-portal.example:8443/",
                     "https://print-portal.example/api/", "https://other.example/", "https://print-portal.example/?a=1" })
            Assert.Throws<ArgumentException>(() => PrintContract.RequireOrigin(new Uri(origin)));
    }
}

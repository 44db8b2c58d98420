/*
 * Runs PrintGateway against a handler that returns canned responses, to check how it refuses bad
 * pairings and how it classifies HTTP failures. Each gateway is built from the test origin and a
 * lambda, so no network is used. The Paired helper forges a pairing reply in which the binding
 * origin and the secret can be varied.
 */
using System.Net;
using System.Net.Http.Json;

namespace EvvaRia.Printing.Tests;

public class GatewayTests
{
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }

    private static PrintGateway Gateway(Func<HttpRequestMessage, HttpResponseMessage> respond) => new(PrintContract.TestOrigin, new Handler(respond));

    private static HttpResponseMessage Paired(Uri origin, string secret) => new(HttpStatusCode.OK)
    {
        Content = JsonContent.Create(new
        {
            binding = PrintContractTests.Binding with { Origin = origin },
            organizationName = "Organisatie",
            workplaceName = "Balie",
            credential = new { secret },
        }),
    };

    [Fact]
    public async Task Pairing_is_refused_for_another_origin_or_a_bad_secret()
    {
        using var otherOrigin = Gateway(_ => Paired(PrintContract.ProductionOrigin, new string('b', 43)));
        // A pairing reply whose binding names a different origin than the gateway's is reported as
        // a 502 transport failure instead of being accepted.
        Assert.Equal(502, (await Assert.ThrowsAsync<PrintTransportException>(() => otherOrigin.PairAsync(PrintContractTests.Credential, CancellationToken.None))).StatusCode);

        using var badSecret = Gateway(_ => Paired(PrintContract.TestOrigin, "te kort"));
        // A secret much shorter than the 43 characters used elsewhere may surface as any exception
        // type, but the runner must still treat it as an expected failure.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => badSecret.PairAsync(PrintContractTests.Credential, CancellationToken.None));
        Assert.True(PrinterConnectionRunner.IsExpectedFailure(refused));
    }

    [Fact]
    public async Task A_failing_status_a_missing_job_and_a_non_pdf_artifact_are_told_apart()
    {
        using var busy = Gateway(_ => new HttpResponseMessage((HttpStatusCode)429));
        Assert.Equal(429, (await Assert.ThrowsAsync<PrintTransportException>(() => busy.ActivateAsync(PrintContractTests.Credential, CancellationToken.None))).StatusCode);

        using var idle = Gateway(_ => new HttpResponseMessage(HttpStatusCode.NoContent));
        // 204 No Content means no job is waiting, so ClaimAsync returns null instead of throwing.
        Assert.Null(await idle.ClaimAsync(PrintContractTests.Credential, "Bonprinter", CancellationToken.None));

        var content = TestPdf.Create(1);
        var job = new PrintJobClaim(PrintContractTests.Artifact(content, 1, DateTimeOffset.UtcNow), Guid.NewGuid(), DateTimeOffset.UtcNow);
        using var html = Gateway(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) { Headers = { { "Content-Type", "text/html" } } } });
        // The bytes are a valid PDF, yet the text/html content type alone makes the download fail
        // with 502.
        Assert.Equal(502, (await Assert.ThrowsAsync<PrintTransportException>(() => html.DownloadAsync(PrintContractTests.Credential, job, CancellationToken.None))).StatusCode);
    }
}

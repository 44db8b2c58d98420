/*
 * Talks to a remote printing-agent HTTP API where every call is a JSON POST under one fixed path,
 * authenticated by putting the credential secret in the Authorization header under a caller-chosen
 * scheme. Any non-success status becomes a PrintTransportException carrying that code. Replies are
 * buffered under a size cap before parsing, and replies that parse but fail checks raise the same
 * exception with 502. Pairing checks the returned binding against the configured origin. Job calls
 * address the claimed artifact's job id in the path and send the claim id in the body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace EvvaRia.Printing;

public sealed class PrintGateway : IPrintGateway, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient client;
    private readonly Uri origin;

    /// <summary>
    /// With redirects off, a 3xx reply is not a success and so becomes an exception instead of
    /// being followed; cookies and decompression are also off, and response headers are capped at
    /// 16 KiB.
    /// </summary>
    public PrintGateway(Uri origin) : this(origin, new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(5),
        MaxResponseHeadersLength = 16
    }) { }

    /// <summary>
    /// Accepts any handler; the origin passes through PrintContract.RequireOrigin before it becomes
    /// the base address, and each request times out after 15 seconds.
    /// </summary>
    internal PrintGateway(Uri origin, HttpMessageHandler handler)
    {
        this.origin = PrintContract.RequireOrigin(origin);
        client = new(handler) { BaseAddress = this.origin, Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<PairPrintHelperResponse> PairAsync(PrintCredential code, CancellationToken ct)
    {
        var response = await ReadAsync<PairPrintHelperResponse>("pair", "EvvaRiaPair", code, null, ct);
        response.Binding.Validate();
        // Rejects a pairing reply whose binding origin differs from the configured one, whose
        // organization name is empty or longer than 200 characters, whose workplace name is empty
        // or longer than 120, or whose credential is missing or has an invalid secret.
        if (response.Binding.Origin != origin
            || response.OrganizationName is not { Length: > 0 and <= 200 }
            || response.WorkplaceName is not { Length: > 0 and <= 120 }
            || response.Credential is null || !PrintCredential.IsValid(response.Credential.Secret))
            throw new PrintTransportException(502);
        return response;
    }

    public Task<PrintAgentStatus> ActivateAsync(PrintCredential credential, CancellationToken ct) =>
        ReadAsync<PrintAgentStatus>("activate", "EvvaRiaPrint", credential, null, ct);

    public async Task<PrintJobClaim?> ClaimAsync(PrintCredential credential, string printerName, CancellationToken ct)
    {
        using var response = await SendAsync("claim", "EvvaRiaPrint", credential, new { printerName }, ct);
        // 204 No Content means no job is waiting, so null is returned without reading a body.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        await response.Content.LoadIntoBufferAsync(32 * 1024, ct);
        return await response.Content.ReadFromJsonAsync<PrintJobClaim>(Json, ct)
               ?? throw new PrintTransportException(502);
    }

    public async Task<byte[]> DownloadAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct)
    {
        using var response = await SendAsync($"jobs/{job.Artifact.JobId:D}/artifact", "EvvaRiaPrint", credential,
            new { job.ClaimId }, ct);
        // A missing Content-Length compares as false against the limit, so such a reply passes
        // this check and is bounded only by the buffer cap below.
        if (response.Content.Headers.ContentType?.MediaType != "application/pdf"
            || response.Content.Headers.ContentLength > PrintContract.MaximumPdfBytes)
            throw new PrintTransportException(502);
        await response.Content.LoadIntoBufferAsync(PrintContract.MaximumPdfBytes, ct);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        PrintContract.ValidateContent(job.Artifact, bytes);
        return bytes;
    }

    public Task<PrintAgentStatus> ReadyAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct) =>
        ReadAsync<PrintAgentStatus>($"jobs/{job.Artifact.JobId:D}/ready", "EvvaRiaPrint", credential,
            new { job.ClaimId }, ct);

    public Task<PrintAgentStatus> StatusAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct) =>
        ReadAsync<PrintAgentStatus>($"jobs/{job.Artifact.JobId:D}/status", "EvvaRiaPrint", credential,
            new { job.ClaimId }, ct);

    public async Task ConsumeAsync(PrintCredential credential, PrintJobClaim job, CancellationToken ct)
    {
        var permit = await ReadAsync<PrintExecutionPermit>($"jobs/{job.Artifact.JobId:D}/consume", "EvvaRiaPrint",
            credential, new { job.ClaimId }, ct);
        // The permit must match the claim on job id, claim id, agent id and content hash; the hash
        // comparison ignores case, so "AB12" and "ab12" are equal.
        if (permit.JobId != job.Artifact.JobId || permit.ClaimId != job.ClaimId
            || permit.AgentId != job.Artifact.AgentId
            || !string.Equals(permit.Sha256Hex, job.Artifact.Sha256Hex, StringComparison.OrdinalIgnoreCase))
            throw new PrintTransportException(502);
    }

    public Task<PrintAgentStatus> ResultAsync(PrintCredential credential, PrintJobClaim job, string status,
        CancellationToken ct) => ReadAsync<PrintAgentStatus>($"jobs/{job.Artifact.JobId:D}/result", "EvvaRiaPrint",
            credential, new { job.ClaimId, status }, ct);

    private async Task<T> ReadAsync<T>(string suffix, string scheme, PrintCredential credential, object? body,
        CancellationToken ct)
    {
        using var response = await SendAsync(suffix, scheme, credential, body, ct);
        // The 32 KiB buffer cap bounds how much of a reply is read before JSON parsing, and a body
        // that deserializes to null becomes a 502.
        await response.Content.LoadIntoBufferAsync(32 * 1024, ct);
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new PrintTransportException(502);
    }

    private async Task<HttpResponseMessage> SendAsync(string suffix, string scheme, PrintCredential credential,
        object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/evvaria/printing-agent/" + suffix);
        request.Headers.Authorization = new AuthenticationHeaderValue(scheme, credential.Secret);
        request.Content = JsonContent.Create<object>(body ?? new { }, options: null);
        // ResponseHeadersRead returns once the headers arrive, which lets callers inspect headers
        // and cap the body themselves before reading it.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode) return response;
        // The status is captured before the response is disposed and then thrown unchanged, so a
        // 401 reply surfaces as 401.
        var status = (int)response.StatusCode;
        response.Dispose();
        throw new PrintTransportException(status);
    }

    public void Dispose() => client.Dispose();
}

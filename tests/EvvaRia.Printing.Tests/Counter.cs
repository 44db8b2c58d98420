/*
 * Drives the portal's counter endpoints over HTTP so tests can create pairing codes and jobs,
 * authorize or revoke them, and read job status. All calls share one static HttpClient whose base
 * address ends in counter/, so paths such as jobs/{id} resolve beneath it. PairAsync chains the
 * pieces: it asks the counter for a code, pairs a real PrintGateway with that code, and saves the
 * result to a catalog in a new temporary directory.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EvvaRia.Printing.Windows;

namespace EvvaRia.Printing.Tests;

/// <summary>Plays the counter against the print-portal stand-in that stubs/setup.sh starts.</summary>
internal static class Counter
{
    /// <summary>
    /// The trailing slash matters, because a relative path is appended after it; without the slash
    /// it would replace the last segment instead.
    /// </summary>
    private static readonly HttpClient Client = new() { BaseAddress = new Uri(PrintContract.TestOrigin, "counter/") };

    public static async Task<JsonElement> PostAsync(string path, object? body = null)
    {
        // A missing body is sent as an empty JSON object, not as null.
        using var response = await Client.PostAsJsonAsync(path, body ?? new { });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static async Task<string> JobStatusAsync(Guid jobId) =>
        (await Client.GetFromJsonAsync<JsonElement>($"jobs/{jobId:D}")).GetProperty("status").GetString()!;

    /// <summary>Pairs a new workplace with a fresh one-time code and saves its profile as the program does.</summary>
    public static async Task<(PrintGateway Gateway, PairPrintHelperResponse Paired, PrintWorkplaceCatalog Catalog, ProtectedPrintWorkplace Store)> PairAsync()
    {
        var code = (await PostAsync("pairings", new { organizationName = "Testvereniging", workplaceName = "Balie 1" })).GetProperty("code").GetString()!;
        var gateway = new PrintGateway(PrintContract.TestOrigin);
        var paired = await gateway.PairAsync(new PrintCredential(code), CancellationToken.None);
        var catalog = new PrintWorkplaceCatalog(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), PrintContract.TestOrigin);
        var store = catalog.Save(new LocalPrintProfile(paired.Binding, paired.Credential, paired.OrganizationName, paired.WorkplaceName, "Bonprinter", false));
        return (gateway, paired, catalog, store);
    }
}

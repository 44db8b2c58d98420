// Stand-in for the EvvaRia print portal: the printing-agent API that the helper calls, and a plain
// counter API, without authentication, in place of the counter's own screens for runs and tests.
// State lives in memory and is gone when the portal stops.
using System.Buffers.Text;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var portal = new Portal();

var agentApi = app.MapGroup("/api/v1/evvaria/printing-agent");
agentApi.MapPost("/pair", (HttpRequest request) => portal.Pair(Secret(request, "EvvaRiaPair"), new Uri($"https://{request.Host.Host}/")));
agentApi.MapPost("/activate", (HttpRequest request) => portal.Activate(Secret(request, "EvvaRiaPrint")));
agentApi.MapPost("/claim", (HttpRequest request, ClaimRequest body) => portal.Claim(Secret(request, "EvvaRiaPrint"), body.PrinterName));
agentApi.MapPost("/jobs/{id:guid}/{step}", (HttpRequest request, Guid id, string step, JobStepRequest body) =>
    portal.JobStep(Secret(request, "EvvaRiaPrint"), id, step, body));

var counter = app.MapGroup("/counter");
counter.MapPost("/pairings", (PairingRequest body) => portal.CreatePairing(body.OrganizationName, body.WorkplaceName));
counter.MapGet("/agents", () => portal.Agents());
counter.MapPost("/agents/{id:guid}/revoke", (Guid id) => portal.Revoke(id));
counter.MapPost("/jobs", (JobRequest body) => portal.CreateJob(body.AgentId, body.PageCount, body.Pdf));
counter.MapPost("/jobs/{id:guid}/authorize", (Guid id) => portal.Authorize(id));
counter.MapGet("/jobs/{id:guid}", (Guid id) => portal.JobStatus(id));

app.Run();

// "Authorization: <scheme> <secret>"; any other form counts as no secret.
static string? Secret(HttpRequest request, string scheme) =>
    request.Headers.Authorization.ToString().Split(' ') is [var given, var secret] && given == scheme ? secret : null;

record ClaimRequest(string PrinterName);
record JobStepRequest(Guid ClaimId, string? Status);
record PairingRequest(string OrganizationName, string WorkplaceName);
record JobRequest(Guid AgentId, int PageCount, byte[] Pdf);

sealed class Agent(Guid id, string secret, Guid organizationId, Guid deviceId, Uri origin, string organizationName, string workplaceName)
{
    public Guid Id { get; } = id;
    public string Secret { get; } = secret;
    public Guid OrganizationId { get; } = organizationId;
    public Guid DeviceId { get; } = deviceId;
    public Uri Origin { get; } = origin;
    public string OrganizationName { get; } = organizationName;
    public string WorkplaceName { get; } = workplaceName;
    public DateTimeOffset PairedAt { get; } = DateTimeOffset.UtcNow;
    public bool Activated { get; set; }
    public bool Revoked { get; set; }
    public string? PrinterName { get; set; }
}

sealed class Job(Agent agent, int pageCount, byte[] pdf)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid OrderId { get; } = Guid.NewGuid();
    public Agent Agent { get; } = agent;
    public int PageCount { get; } = pageCount;
    public byte[] Pdf { get; } = pdf;
    public string Sha256Hex { get; } = Convert.ToHexStringLower(SHA256.HashData(pdf));
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt => CreatedAt.AddSeconds(60);
    public string Status { get; set; } = "Queued";
    public Guid? ClaimId { get; set; }
}

sealed class Portal
{
    private static readonly string[] AgentResults = ["Submitted", "Unknown", "FailedBeforeSubmit"];
    private readonly Lock sync = new();
    private readonly Dictionary<string, (string Organization, string Workplace)> codes = [];
    private readonly Dictionary<string, Guid> organizations = [];
    private readonly Dictionary<(Guid, string), Guid> devices = [];
    private readonly Dictionary<Guid, Agent> agents = [];
    private readonly Dictionary<Guid, Job> jobs = [];

    // Codes and secrets are 32 random bytes in base64url, 43 characters.
    private static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static Guid IdFor<T>(Dictionary<T, Guid> ids, T key) where T : notnull =>
        ids.TryGetValue(key, out var id) ? id : ids[key] = Guid.NewGuid();

    public IResult Pair(string? code, Uri origin)
    {
        lock (sync)
        {
            // A code is used once: redeeming removes it.
            if (code is null || !codes.Remove(code, out var names)) return Results.StatusCode(401);
            var organizationId = IdFor(organizations, names.Organization);
            var agent = new Agent(Guid.NewGuid(), NewSecret(), organizationId, IdFor(devices, (organizationId, names.Workplace)),
                origin, names.Organization, names.Workplace);
            agents.Add(agent.Id, agent);
            return Results.Ok(new
            {
                binding = new { organizationId, deviceId = agent.DeviceId, agentId = agent.Id, origin },
                organizationName = names.Organization,
                workplaceName = names.Workplace,
                credential = new { secret = agent.Secret },
            });
        }
    }

    public IResult Activate(string? secret)
    {
        lock (sync)
        {
            if (Find(secret) is not { } agent) return Results.StatusCode(401);
            // A pairing that was not activated within a minute stays unconfirmed for good.
            if (agent.Revoked || (!agent.Activated && DateTimeOffset.UtcNow - agent.PairedAt > TimeSpan.FromMinutes(1)))
                return Results.StatusCode(403);
            agent.Activated = true;
            return Results.Ok(new { status = "Active", printerName = agent.PrinterName });
        }
    }

    public IResult Claim(string? secret, string printerName)
    {
        lock (sync)
        {
            if (Authenticate(secret, out var agent) is { } refused) return refused;
            var now = DateTimeOffset.UtcNow;
            var job = jobs.Values.Where(job => job.Agent == agent && job.Status == "Queued" && job.ExpiresAt > now)
                .OrderBy(job => job.CreatedAt).FirstOrDefault();
            if (job is null) return Results.NoContent();
            job.Status = "Claimed";
            job.ClaimId = Guid.NewGuid();
            agent.PrinterName = printerName;
            return Results.Ok(new
            {
                artifact = new
                {
                    protocol = "evvaria-counter-print-v1", audience = "evvaria-windows-printer",
                    organizationId = agent.OrganizationId, deviceId = agent.DeviceId, agentId = agent.Id,
                    jobId = job.Id, orderId = job.OrderId, artifactVersion = 1, createdAt = job.CreatedAt, expiresAt = job.ExpiresAt,
                    contentLength = job.Pdf.Length, sha256Hex = job.Sha256Hex,
                    pageCount = job.PageCount, origin = agent.Origin,
                },
                claimId = job.ClaimId,
                serverNow = now,
            });
        }
    }

    public IResult JobStep(string? secret, Guid id, string step, JobStepRequest body)
    {
        lock (sync)
        {
            if (Authenticate(secret, out var agent) is { } refused) return refused;
            if (!jobs.TryGetValue(id, out var job)) return Results.NotFound();
            if (job.Agent != agent || job.ClaimId != body.ClaimId) return Results.Conflict();
            switch (step)
            {
                case "artifact":
                    return Results.File(job.Pdf, "application/pdf");
                case "ready" when job.Status == "Claimed":
                    job.Status = "Prepared";
                    break;
                case "status":
                    break;
                case "consume" when job.Status == "Authorized":
                    job.Status = "Submitting";
                    return Results.Ok(new { jobId = job.Id, claimId = job.ClaimId, agentId = agent.Id,
                        sha256Hex = job.Sha256Hex });
                case "result" when AgentResults.Contains(body.Status):
                    job.Status = body.Status!;
                    break;
                case "ready" or "consume" or "result":
                    return Results.Conflict();
                default:
                    return Results.NotFound();
            }
            return Results.Ok(new { status = job.Status, printerName = agent.PrinterName });
        }
    }

    public IResult CreatePairing(string organizationName, string workplaceName)
    {
        lock (sync)
        {
            var code = NewSecret();
            codes.Add(code, (organizationName, workplaceName));
            return Results.Ok(new { code });
        }
    }

    public IResult Agents()
    {
        lock (sync)
            return Results.Ok(agents.Values.Select(agent => new
            {
                agentId = agent.Id, agent.OrganizationName, agent.WorkplaceName, agent.Activated, agent.Revoked, agent.PrinterName,
            }).ToList());
    }

    public IResult Revoke(Guid agentId)
    {
        lock (sync)
        {
            if (!agents.TryGetValue(agentId, out var agent)) return Results.NotFound();
            agent.Revoked = true;
            return Results.Ok(new { agentId, revoked = true });
        }
    }

    public IResult CreateJob(Guid agentId, int pageCount, byte[] pdf)
    {
        lock (sync)
        {
            if (!agents.TryGetValue(agentId, out var agent)) return Results.NotFound();
            var job = new Job(agent, pageCount, pdf);
            jobs.Add(job.Id, job);
            return Results.Ok(new { jobId = job.Id });
        }
    }

    public IResult Authorize(Guid jobId)
    {
        lock (sync)
        {
            if (!jobs.TryGetValue(jobId, out var job)) return Results.NotFound();
            if (job.Status != "Prepared") return Results.Conflict(new { status = job.Status });
            job.Status = "Authorized";
            return Results.Ok(new { status = job.Status });
        }
    }

    public IResult JobStatus(Guid jobId)
    {
        lock (sync)
            return jobs.TryGetValue(jobId, out var job) ? Results.Ok(new { status = job.Status }) : Results.NotFound();
    }

    private Agent? Find(string? secret) => secret is null ? null : agents.Values.FirstOrDefault(agent => agent.Secret == secret);

    // Every call after activation needs an active, unrevoked agent.
    private IResult? Authenticate(string? secret, out Agent agent)
    {
        agent = Find(secret)!;
        if (agent is null) return Results.StatusCode(401);
        return agent.Revoked || !agent.Activated ? Results.StatusCode(403) : null;
    }
}

/*
 * Ties a job, claim and agent to an optional SHA-256 hex string.
 */
namespace EvvaRia.Printing;

public sealed record PrintExecutionPermit(
    Guid JobId,
    Guid ClaimId,
    Guid AgentId,
    string? Sha256Hex);

/*
 * Pairs a claimed artifact with its claim id and server time.
 */
namespace EvvaRia.Printing;

public sealed record PrintJobClaim(
    PrintArtifact Artifact,
    Guid ClaimId,
    DateTimeOffset ServerNow);

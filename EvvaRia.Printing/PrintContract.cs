/*
 * Checks a claimed print artifact and its downloaded bytes against fixed protocol values, size
 * limits and the workstation's binding, and limits origins to two allowed HTTPS hosts. Validate
 * checks the artifact's metadata at a supplied time. ValidateContent checks the bytes against that
 * metadata. RequireOrigin is shared by Validate and PrintBinding.Validate.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace EvvaRia.Printing;
public static class PrintContract
{
    public const string Protocol = "evvaria-counter-print-v1";
    public const string Audience = "evvaria-windows-printer";
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes.
    /// </summary>
    public const int MaximumPdfBytes = 4 * 1024 * 1024;
    public const int MaximumPages = 25;
    public const double MinimumTicketHeightMillimeters = 150.0;
    public const double MaximumTicketHeightMillimeters = 600.0;
    public const long MaximumRasterPixels = 80_000_000;
    /// <summary>
    /// Caps the span from CreatedAt to ExpiresAt.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromSeconds(60);
    public static readonly Uri TestOrigin = new("https://test.print-portal.example/");
    public static readonly Uri ProductionOrigin = new("https://print-portal.example/");

    /// <summary>
    /// All field checks feed one flag, so the thrown message does not say which field failed; the
    /// binding and origin checks run first and throw ArgumentException instead. Example: created 10
    /// s before now and expiring 50 s after passes the 60 s lifetime cap, while expiring 51 s after
    /// would fail.
    /// </summary>
    public static void Validate(PrintArtifact artifact, PrintBinding binding, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(binding);
        binding.Validate();
        RequireOrigin(artifact.Origin);
        // A 64-character hex string is a 32-byte SHA-256 digest, and checking it here lets
        // ValidateContent decode it without a format error.
        bool invalid =
            artifact.Protocol != Protocol ||
            artifact.Audience != Audience ||
            artifact.Origin != binding.Origin ||
            artifact.OrganizationId != binding.OrganizationId ||
            artifact.DeviceId != binding.DeviceId ||
            artifact.AgentId != binding.AgentId ||
            artifact.JobId == Guid.Empty ||
            artifact.OrderId == Guid.Empty ||
            artifact.ArtifactVersion < 1 ||
            artifact.CreatedAt > now ||
            artifact.ExpiresAt <= now ||
            artifact.ExpiresAt - artifact.CreatedAt > MaximumLifetime ||
            artifact.ExpiresAt <= artifact.CreatedAt ||
            artifact.PageCount is < 1 or > MaximumPages ||
            artifact.ContentLength is < 1 or > MaximumPdfBytes ||
            artifact.Sha256Hex is null ||
            artifact.Sha256Hex.Length != 64 ||
            !artifact.Sha256Hex.All(Uri.IsHexDigit);
        if (invalid)
        {
            throw new InvalidOperationException(
                "De printopdracht is ongeldig, verlopen of hoort bij een andere werkplek.");
        }
    }

    /// <summary>
    /// Rejects bytes whose length differs from ContentLength, that lack the PDF header, or whose
    /// SHA-256 digest differs from Sha256Hex. FixedTimeEquals takes the same time wherever the
    /// digests differ.
    /// </summary>
    public static void ValidateContent(PrintArtifact artifact, ReadOnlySpan<byte> content)
    {
        if (content.Length != artifact.ContentLength ||
            content.Length > MaximumPdfBytes ||
            !content.StartsWith("%PDF-"u8) ||
            !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(content),
                Convert.FromHexString(artifact.Sha256Hex)))
        {
            throw new InvalidOperationException(
                "Het ontvangen ticketbestand komt niet overeen met de printopdracht.");
        }
    }

    /// <summary>
    /// Accepts only HTTPS on port 443 at the root path, with no user info, query or fragment, on
    /// one of the two constant hosts compared without case. It returns the matching constant rather
    /// than the argument, so callers get a canonical Uri.
    /// </summary>
    public static Uri RequireOrigin(Uri origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        if (!origin.IsAbsoluteUri ||
            origin.Scheme != Uri.UriSchemeHttps ||
            origin.Port != 443 ||
            (!string.Equals(origin.Host, TestOrigin.Host, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(origin.Host, ProductionOrigin.Host, StringComparison.OrdinalIgnoreCase)) ||
            origin.AbsolutePath != "/" ||
            origin.UserInfo.Length != 0 ||
            origin.Query.Length != 0 ||
            origin.Fragment.Length != 0)
        {
            throw new ArgumentException("Deze EvvaRia-printomgeving is niet toegestaan.", nameof(origin));
        }
        return string.Equals(origin.Host, ProductionOrigin.Host, StringComparison.OrdinalIgnoreCase)
            ? ProductionOrigin
            : TestOrigin;
    }
}

public sealed record PrintBinding(Guid OrganizationId, Guid DeviceId, Guid AgentId, Uri Origin)
{
    public void Validate()
    {
        // Each of the three ids must be non-empty before the origin is checked.
        if (OrganizationId == Guid.Empty || DeviceId == Guid.Empty || AgentId == Guid.Empty)
        {
            throw new ArgumentException("De printerkoppeling heeft geen geldige organisatie of werkplek.");
        }
        PrintContract.RequireOrigin(Origin);
    }
}

public sealed record PrintArtifact(
    string Protocol,
    string Audience,
    Guid OrganizationId,
    Guid DeviceId,
    Guid AgentId,
    Guid JobId,
    Guid OrderId,
    long ArtifactVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    int ContentLength,
    string Sha256Hex,
    int PageCount,
    Uri Origin);

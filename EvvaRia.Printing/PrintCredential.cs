/*
 * Holds a secret that the constructor checks with IsValid, throwing ArgumentException when the
 * check fails. ToString hides it.
 */
namespace EvvaRia.Printing;

public sealed class PrintCredential
{
    public PrintCredential(string secret)
    {
        if (!IsValid(secret))
            throw new ArgumentException("De printkoppeling heeft geen geldige sleutel.", nameof(secret));

        Secret = secret;
    }

    public string Secret { get; }

    /// <summary>
    /// Requires exactly 43 characters, each an ASCII letter, digit, hyphen or underscore; null
    /// fails.
    /// </summary>
    public static bool IsValid(string secret) =>
        secret is not null && secret.Length == 43 && secret.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public override string ToString() => "PrintCredential [redacted]";
}

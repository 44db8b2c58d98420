/*
 * Maps each PrinterEnvironment value, Test or Production, to its origin, display name, scope word,
 * profile directory and mutex name, and throws ArgumentOutOfRangeException for any other value.
 * The scope word is reused for the install folder and the startup entry name. Separate directories
 * and mutex names let a test helper and a production helper run side by side for the same user.
 */
using System.IO;

namespace EvvaRia.Printing.Windows;

public static class PrinterEnvironmentSettings
{
    public static Uri Origin(PrinterEnvironment environment) => environment switch
    {
        PrinterEnvironment.Test => PrintContract.TestOrigin,
        PrinterEnvironment.Production => PrintContract.ProductionOrigin,
        _ => throw new ArgumentOutOfRangeException(nameof(environment))
    };

    public static string Name(PrinterEnvironment environment) => environment switch
    {
        PrinterEnvironment.Test => "TEST",
        PrinterEnvironment.Production => "Productie",
        _ => throw new ArgumentOutOfRangeException(nameof(environment))
    };

    public static string Scope(PrinterEnvironment environment) => environment switch
    {
        PrinterEnvironment.Test => "test",
        PrinterEnvironment.Production => "production",
        _ => throw new ArgumentOutOfRangeException(nameof(environment))
    };

    public static string ProfileDirectory(string localData, PrinterEnvironment environment)
    {
        // Test profiles live directly in the base folder, and production profiles in a production
        // subfolder below it.
        var baseDirectory = Path.Combine(localData, "Cyritia", "EvvaRiaPrinter", "v1");
        return environment switch
        {
            PrinterEnvironment.Test => baseDirectory,
            PrinterEnvironment.Production => Path.Combine(baseDirectory, "production"),
            _ => throw new ArgumentOutOfRangeException(nameof(environment))
        };
    }

    public static string MutexName(string userSid, PrinterEnvironment environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userSid);
        // Only ASCII letters, digits and hyphens pass, which a SID such as S-1-5-21-1-2-3-1001
        // satisfies, so the value cannot add separators such as backslashes to the name.
        if (userSid.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
        {
            throw new ArgumentException("Ongeldige Windows-gebruikersidentiteit.", nameof(userSid));
        }
        // The Global prefix puts the name in the namespace shared by all sessions, so the name is
        // seen across sessions for each user and environment.
        return environment switch
        {
            PrinterEnvironment.Test => "Global\\EvvaRiaPrinterV1-" + userSid,
            PrinterEnvironment.Production => "Global\\EvvaRiaPrinterV1-production-" + userSid,
            _ => throw new ArgumentOutOfRangeException(nameof(environment))
        };
    }
}

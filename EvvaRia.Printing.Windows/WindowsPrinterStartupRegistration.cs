/*
 * Stores the helper's start-with-Windows command under the current user's Run key, using one value
 * per environment so test and production entries coexist.
 */
using Microsoft.Win32;
using System.IO;

namespace EvvaRia.Printing.Windows;

public sealed class WindowsPrinterStartupRegistration(PrinterEnvironment environment = PrinterEnvironment.Test) : IPrinterStartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string valueName = "EvvaRiaPrinter-" + PrinterEnvironmentSettings.Scope(environment);

    public bool IsEnabled(string executable)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // True only when the stored string exactly equals this executable's command under a
        // case-sensitive ordinal comparison, so another path or flag counts as disabled.
        return string.Equals(key?.GetValue(valueName) as string, Command(executable), StringComparison.Ordinal);
    }

    public void SetEnabled(string executable, bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (enabled)
        {
            key.SetValue(valueName, Command(executable), RegistryValueKind.String);
            return;
        }
        // Deletes only a value that points at this executable, leaving an entry for a different
        // path in place.
        if (string.Equals(key.GetValue(valueName) as string, Command(executable), StringComparison.Ordinal))
        {
            key.DeleteValue(valueName, false);
        }
    }

    public static string Command(string executable)
    {
        // Requires a fully qualified path with no quote characters, because the path is wrapped in
        // quotes: C:\App\h.exe becomes "C:\App\h.exe" --background.
        if (!Path.IsPathFullyQualified(executable) || executable.Contains('"', StringComparison.Ordinal))
            throw new ArgumentException("Ongeldig installatiepad.", nameof(executable));
        return "\"" + executable + "\" --background";
    }
}

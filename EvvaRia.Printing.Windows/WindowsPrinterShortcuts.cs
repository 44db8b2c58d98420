using System.IO;

namespace EvvaRia.Printing.Windows;

public static class WindowsPrinterShortcuts
{
    /// <summary>
    /// Writes the Start menu entry as an Internet Shortcut, which needs no COM, into the user's own
    /// Start menu folder; an older entry for the same environment is replaced.
    /// </summary>
    public static void CreateStartMenuEntry(string executable, PrinterEnvironment environment)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
        Directory.CreateDirectory(directory);
        File.WriteAllText(
            Path.Combine(directory, $"EvvaRia bonprinter ({PrinterEnvironmentSettings.Name(environment)}).url"),
            $"[InternetShortcut]\r\nURL={new Uri(executable).AbsoluteUri}\r\nIconFile={executable}\r\nIconIndex=0\r\n");
    }
}

/*
 * Decides how the printer helper starts: it checks whether the running executable is the installed
 * production or test copy. If it is neither, it runs the installer and launches whatever that
 * installed. Otherwise a named mutex per user SID and environment keeps one instance running, and
 * the printer form runs while the mutex is held.
 */
using System.Security.Principal;
using EvvaRia.Printing.Windows;

namespace EvvaRia.PrintHelper;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        string executablePath = Environment.ProcessPath ?? throw new InvalidOperationException("Het installatiepad ontbreekt.");
        using var identity = WindowsIdentity.GetCurrent();
        string currentUserSid = identity.User?.Value ?? throw new InvalidOperationException("De Windows-gebruiker kon niet veilig worden bepaald.");
        PrinterInstallation productionInstallation = CreateInstallation(PrinterEnvironment.Production);
        PrinterInstallation testInstallation = CreateInstallation(PrinterEnvironment.Test);
        // Production is checked first, so if both installations claim this executable, production
        // wins.
        PrinterInstallation? matchingInstallation = productionInstallation.IsInstalledExecutable(executablePath)
            ? productionInstallation
            : testInstallation.IsInstalledExecutable(executablePath) ? testInstallation : null;
        if (matchingInstallation is null)
        {
            using var installer = new InstallerForm(executablePath, currentUserSid);
            Application.Run(installer);
            // Installed is null when the installer closes without producing an installation, and
            // then nothing is launched.
            installer.Installed?.Launch(false);
            return;
        }
        // The match is exact and case-sensitive, and the flag only suppresses the already-running
        // message below.
        bool launchedByStartup = args.Contains("--background", StringComparer.Ordinal);
        // The mutex is requested as initially owned; ownsMutex is false when another process
        // already holds that name.
        using var mutex = new Mutex(true, PrinterEnvironmentSettings.MutexName(currentUserSid, matchingInstallation.Environment), out bool ownsMutex);
        if (!ownsMutex)
        {
            if (!launchedByStartup)
            {
                MessageBox.Show(
                    $"De EvvaRia-printerhelper voor {PrinterEnvironmentSettings.Name(matchingInstallation.Environment)} draait al. Open hem via het pictogram bij de klok.\n\nWil je bijwerken? Kies daar eerst Afsluiten en open de installatie opnieuw.",
                    "EvvaRia printer");
            }
            return;
        }
        Application.Run(new PrinterForm(matchingInstallation, launchedByStartup));
        GC.KeepAlive(mutex);
    }

    /// <summary>
    /// Both environments use the same Programs folder under local application data and differ only
    /// in the environment value.
    /// </summary>
    internal static PrinterInstallation CreateInstallation(PrinterEnvironment environment) => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        new WindowsPrinterStartupRegistration(environment),
        environment);
}

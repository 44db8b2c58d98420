using System.IO;
using EvvaRia.Printing.Windows;
using Microsoft.Win32;

namespace EvvaRia.Printing.Tests;

public class InstallationTests
{
    [Fact]
    public void Install_copies_the_helper_registers_it_at_logon_and_writes_the_start_menu_entry()
    {
        var programs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var source = Path.Combine(programs, "download.exe");
        File.WriteAllBytes(source, [0x4d, 0x5a, 1, 2, 3]);
        var installation = new PrinterInstallation(programs, new WindowsPrinterStartupRegistration(PrinterEnvironment.Test), PrinterEnvironment.Test);
        try
        {
            installation.Install(source);
            WindowsPrinterShortcuts.CreateStartMenuEntry(installation.ExecutablePath, PrinterEnvironment.Test);

            Assert.Equal(Path.Combine(programs, "Cyritia", "EvvaRiaPrinter", "test", "EvvaRia.PrintHelper.exe"), installation.ExecutablePath);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(installation.ExecutablePath));
            Assert.True(installation.StartsWithWindows);
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal($"\"{installation.ExecutablePath}\" --background", run!.GetValue("EvvaRiaPrinter-test"));
            var entry = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", "EvvaRia bonprinter (TEST).url"));
            Assert.Contains("URL=" + new Uri(installation.ExecutablePath).AbsoluteUri, entry);
        }
        finally
        {
            installation.SetStartsWithWindows(false);
            Directory.Delete(programs, true);
        }
        Assert.False(installation.StartsWithWindows);
    }

    [Fact]
    public void Closing_the_window_hides_it_unless_exit_was_asked_or_the_session_ends()
    {
        var lifetime = new PrinterLifetime(startInBackground: false);
        Assert.True(lifetime.KeepRunningOnWindowClose(sessionEnding: false));
        Assert.False(lifetime.WindowVisible);
        Assert.False(lifetime.KeepRunningOnWindowClose(sessionEnding: true));

        lifetime.RequestExit();
        Assert.False(lifetime.KeepRunningOnWindowClose(sessionEnding: false));
    }
}

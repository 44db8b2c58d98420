/*
 * Tests how the helper installs itself per user. It copies the executable into a folder for each
 * environment, writes a Run value that starts it with --background at logon, creates a Start menu
 * shortcut, and names a mutex per user and environment. Tests that touch the real registry and
 * Start menu wrap themselves in KeptUserEntries, which snapshots those entries in its constructor
 * and restores them on dispose. The lifetime test covers when closing the window only hides it.
 */
using System.IO;
using EvvaRia.Printing.Windows;
using Microsoft.Win32;

namespace EvvaRia.Printing.Tests;

public class InstallationTests
{
    /// <summary>Puts the user's Run value and Start menu entry back as found, so an installed helper keeps them.</summary>
    private sealed class KeptUserEntries : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly string valueName, entry;
        private readonly object? value;
        private readonly byte[]? content;

        public KeptUserEntries(PrinterEnvironment environment)
        {
            // The value name and the shortcut path are built the same way the code under test
            // builds them, so the snapshot covers exactly the entries a test will overwrite.
            valueName = "EvvaRiaPrinter-" + PrinterEnvironmentSettings.Scope(environment);
            entry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows",
                "Start Menu", "Programs", $"EvvaRia bonprinter ({PrinterEnvironmentSettings.Name(environment)}).url");
            // A missing key or value leaves value null, which Dispose turns into removing the
            // value.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey)) value = run?.GetValue(valueName);
            content = File.Exists(entry) ? File.ReadAllBytes(entry) : null;
        }

        public void Dispose()
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                if (value is null) run.DeleteValue(valueName, false); else run.SetValue(valueName, value);
            if (content is null) File.Delete(entry); else File.WriteAllBytes(entry, content);
        }
    }

    [Fact]
    public void Install_copies_the_helper_registers_it_at_logon_and_writes_the_start_menu_entry()
    {
        using var kept = new KeptUserEntries(PrinterEnvironment.Test);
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
            // The shortcut points at the installed executable as a file URI.
            Assert.Contains("URL=" + new Uri(installation.ExecutablePath).AbsoluteUri, entry);
        }
        finally
        {
            // This runs in finally so that a failed assertion still clears the Run value before
            // KeptUserEntries puts back whatever was there before.
            installation.SetStartsWithWindows(false);
            Directory.Delete(programs, true);
        }
        Assert.False(installation.StartsWithWindows);
    }

    [Fact]
    public void Closing_the_window_hides_it_unless_exit_was_asked_or_the_session_ends()
    {
        var lifetime = new PrinterLifetime(startInBackground: false);
        // With no exit request and no session ending, a close keeps the process running and hides
        // the window; when the session ends, the close is let through.
        Assert.True(lifetime.KeepRunningOnWindowClose(sessionEnding: false));
        Assert.False(lifetime.WindowVisible);
        Assert.False(lifetime.KeepRunningOnWindowClose(sessionEnding: true));

        // After RequestExit, the same close no longer keeps the process running.
        lifetime.RequestExit();
        Assert.False(lifetime.KeepRunningOnWindowClose(sessionEnding: false));
    }

    [Fact]
    public void Installing_the_installed_copy_only_registers_it_again()
    {
        var programs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var startup = new FakeStartup();
        var installation = new PrinterInstallation(programs, startup, PrinterEnvironment.Production);
        Directory.CreateDirectory(installation.DirectoryPath);
        // The installed file exists before Install is called with that same path as its source.
        File.WriteAllBytes(installation.ExecutablePath, [1, 2, 3]);

        // Held open as by the running helper: a copy put in its place would no longer be the file it holds.
        using (var running = new FileStream(installation.ExecutablePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
        {
            installation.Install(installation.ExecutablePath);
            running.WriteByte(9);
        }
        Assert.Equal(installation.ExecutablePath, startup.Enabled);
        // The byte written through the handle opened before Install shows up when the file is read
        // by path, so Install left the same file in place.
        Assert.Equal([9, 2, 3], File.ReadAllBytes(installation.ExecutablePath));
    }

    [Fact]
    public void The_run_entry_counts_and_clears_only_for_its_own_quoted_path()
    {
        using var kept = new KeptUserEntries(PrinterEnvironment.Production);
        // Command refuses a bare file name, and a path containing a double quote, which would end
        // the quoting of the command early.
        Assert.Throws<ArgumentException>(() => WindowsPrinterStartupRegistration.Command("EvvaRia.PrintHelper.exe"));
        Assert.Throws<ArgumentException>(() => WindowsPrinterStartupRegistration.Command("/tmp/a\" --x.exe"));

        var registration = new WindowsPrinterStartupRegistration(PrinterEnvironment.Production);
        var mine = Path.Combine(Path.GetTempPath(), "mine", "EvvaRia.PrintHelper.exe");
        var other = Path.Combine(Path.GetTempPath(), "other", "EvvaRia.PrintHelper.exe");
        registration.SetEnabled(mine, true);
        // Registration is matched on the full path: a copy elsewhere neither counts as enabled nor
        // clears this copy's entry.
        Assert.False(registration.IsEnabled(other));
        registration.SetEnabled(other, false);
        Assert.True(registration.IsEnabled(mine));
        registration.SetEnabled(mine, false);
        Assert.False(registration.IsEnabled(mine));
    }

    [Fact]
    public void The_mutex_name_is_per_user_and_environment_and_refuses_a_separator()
    {
        // Test uses the plain prefix and Production adds its scope, each followed by the given
        // user identifier; a backslash in the identifier is refused as a separator.
        Assert.Equal(@"Global\EvvaRiaPrinterV1-S-1-22-1-1000", PrinterEnvironmentSettings.MutexName("S-1-22-1-1000", PrinterEnvironment.Test));
        Assert.Equal(@"Global\EvvaRiaPrinterV1-production-S-1-22-1-1000", PrinterEnvironmentSettings.MutexName("S-1-22-1-1000", PrinterEnvironment.Production));
        Assert.Throws<ArgumentException>(() => PrinterEnvironmentSettings.MutexName(@"S-1\Global\x", PrinterEnvironment.Test));
    }
}

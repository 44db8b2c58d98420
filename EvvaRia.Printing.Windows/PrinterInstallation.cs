/*
 * Installs the helper executable into a per-environment folder under the given programs directory,
 * and manages start-with-Windows through an IPrinterStartupRegistration. Install copies the source
 * to a temporary file beside the target, verifies it by SHA-256, then moves it into place and
 * enables startup. Running Install from the installed copy only re-enables startup. Launch starts
 * the installed executable, optionally with the same --background flag the startup entry uses.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;

namespace EvvaRia.Printing.Windows;

public sealed class PrinterInstallation
{
    private readonly IPrinterStartupRegistration startup;
    public PrinterInstallation(string programsDirectory, IPrinterStartupRegistration startup, PrinterEnvironment environment = PrinterEnvironment.Test)
    {
        this.startup = startup;
        Environment = environment;
        DirectoryPath = Path.Combine(Path.GetFullPath(programsDirectory), "Cyritia", "EvvaRiaPrinter", PrinterEnvironmentSettings.Scope(environment));
    }
    public PrinterEnvironment Environment { get; }
    public string DirectoryPath { get; }
    public string ExecutablePath => Path.Combine(DirectoryPath, "EvvaRia.PrintHelper.exe");
    public bool StartsWithWindows => startup.IsEnabled(ExecutablePath);
    /// <summary>
    /// Compares full paths case-insensitively, since Windows treats paths that differ only in case
    /// as the same file.
    /// </summary>
    public bool IsInstalledExecutable(string executable) => string.Equals(Path.GetFullPath(executable), ExecutablePath, StringComparison.OrdinalIgnoreCase);

    public void Install(string sourceExecutable)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceExecutable);
        if (IsInstalledExecutable(sourceExecutable))
        {
            SetStartsWithWindows(true);
            return;
        }
        if (!File.Exists(sourceExecutable)) throw new IOException("Het installatiebestand ontbreekt.");
        Directory.CreateDirectory(DirectoryPath);
        // Checked after creation, so every folder in the chain is inspected, including any just
        // created.
        RejectReparsePoint(DirectoryPath);
        var temporary = Path.Combine(DirectoryPath, "install-" + Guid.NewGuid().ToString("N") + ".tmp");
        // The finally removes the temporary copy when hashing or moving fails; after a successful
        // move the copy no longer exists.
        try
        {
            // With false, an existing file at the temporary path is not overwritten; the GUID name
            // makes such a clash unlikely.
            File.Copy(sourceExecutable, temporary, false);
            using var sourceHash = File.OpenRead(sourceExecutable);
            using var installedHash = File.OpenRead(temporary);
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(sourceHash), SHA256.HashData(installedHash)))
            {
                throw new IOException("De kopie van de printerhelper kon niet worden gecontroleerd.");
            }
            // Closed before the move because the open read handle would block renaming the file.
            installedHash.Close();
            File.Move(temporary, ExecutablePath, true);
            startup.SetEnabled(ExecutablePath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public void SetStartsWithWindows(bool enabled)
    {
        // Disabling works even without an installed file, so a stale startup entry can still be
        // cleared.
        if (enabled && !File.Exists(ExecutablePath)) throw new InvalidOperationException("Installeer de printerhelper eerst op deze pc.");
        startup.SetEnabled(ExecutablePath, enabled);
    }

    public void Launch(bool background)
    {
        var start = new ProcessStartInfo(ExecutablePath)
        {
            UseShellExecute = true,
            Arguments = background ? "--background" : "",
            WorkingDirectory = DirectoryPath
        };
        Process.Start(start)?.Dispose();
    }

    private static void RejectReparsePoint(string path)
    {
        // Walks from the folder up through every parent to the root, and refuses if any level is a
        // reparse point such as a junction or symbolic link.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Installeren via een omgeleid mappad is niet toegestaan.");
            }
        }
    }
}

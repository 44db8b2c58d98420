/*
 * Shows a per-user install dialog where an environment must be picked before installing. Clicking
 * install takes a named mutex for that user and environment, stops if another process holds it,
 * then installs from the source path, adds a Start menu entry and records the result in Installed
 * before closing. Handled failures keep the dialog open for a retry.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EvvaRia.Printing.Windows;

namespace EvvaRia.PrintHelper;

internal sealed class InstallerForm : Form
{
    /// <summary>
    /// Created per form and disposed in Dispose, because CreateIcon returns an icon the caller
    /// owns.
    /// </summary>
    private readonly Icon windowIcon = PrinterBranding.CreateIcon(32);

    /// <summary>
    /// Stays null unless an install completes; it is set before Close so code reading it after the
    /// dialog returns sees the result.
    /// </summary>
    public PrinterInstallation? Installed { get; private set; }

    public InstallerForm(string source, string userSid)
    {
        Text = "EvvaRia bonprinter installeren";
        Icon = windowIcon;
        ClientSize = new Size(560, 340);
        MinimumSize = new Size(530, 350);
        Font = new Font("Segoe UI", 10F);
        StartPosition = FormStartPosition.CenterScreen;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20) };
        var message = new Label { AutoSize = true, MaximumSize = new Size(510, 0), AccessibleRole = AccessibleRole.StaticText };
        // Starts disabled, and the combo box has no initial selection, so nothing installs until
        // an environment is chosen explicitly.
        var install = new Button { Text = "Installeren en openen", AutoSize = true, Padding = new Padding(8), Enabled = false };
        var environments = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 510,
            AccessibleName = "EvvaRia-omgeving"
        };
        environments.Items.AddRange(["Productie — ticket.example", "TEST — test.ticket.example"]);
        environments.SelectedIndexChanged += (_, _) => install.Enabled = environments.SelectedIndex >= 0;
        install.Click += (_, _) =>
        {
            // Disabled while working to block a second click; both the busy-helper path and the
            // handled-failure path turn it back on.
            install.Enabled = false;
            try
            {
                var environment = environments.SelectedIndex switch
                {
                    0 => PrinterEnvironment.Production,
                    1 => PrinterEnvironment.Test,
                    _ => throw new InvalidOperationException("Kies eerst de omgeving.")
                };

                // initiallyOwned is true, so owned is false only when another process already
                // holds the mutex named for this user and environment; that case is reported and
                // the install is skipped.
                using var mutex = new Mutex(true, PrinterEnvironmentSettings.MutexName(userSid, environment), out var owned);
                if (!owned)
                {
                    message.Text = $"De helper voor {PrinterEnvironmentSettings.Name(environment)} draait nog. Kies bij de klok eerst Afsluiten en probeer opnieuw.";
                    install.Enabled = true;
                    return;
                }
                var installation = Program.CreateInstallation(environment);
                installation.Install(source);
                WindowsPrinterShortcuts.CreateStartMenuEntry(installation.ExecutablePath, environment);
                Installed = installation;
                Close();
                // Keeps the mutex referenced until installation and the Start menu entry are
                // finished.
                GC.KeepAlive(mutex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or COMException or TargetInvocationException or SecurityException)
            {
                message.Text = "Installeren is niet gelukt. Sluit een oude helper af en probeer opnieuw. De bestaande printerkoppeling blijft bewaard.";
                install.Enabled = true;
            }
        };
        panel.Controls.AddRange([
            new Label { AutoSize = true, MaximumSize = new Size(510, 0), Text = "Installeer de bonprinterhelper voor deze Windows-gebruiker.\n\n• Start automatisch bij het aanmelden op Windows.\n• Blijft op de achtergrond bij de klok draaien.\n• Je printerkoppeling en printgeheugen blijven bewaard.\n\nKies bewust de omgeving. Productie krijgt een eigen koppeling; TEST wordt nooit overgenomen. Geen administrator of extra .NET-installatie nodig." },
            new Label { Text = "Omgeving (verplicht)", AutoSize = true },
            environments, install, message]);
        Controls.Add(panel);
    }

    protected override void Dispose(bool disposing)
    {
        // The icon is disposed only on explicit disposal, after the base class has torn down the
        // form that shows it.
        base.Dispose(disposing);
        if (disposing) windowIcon.Dispose();
    }
}

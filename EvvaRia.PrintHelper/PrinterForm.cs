/*
 * Windows tray form that pairs this PC with a server-side print workplace using a one-time code,
 * lets the user pick a local Windows printer queue, and then runs a background loop that fetches
 * print jobs and hands them to Windows. Pairing saves an unconfirmed profile through the catalog.
 * ConnectAsync activates that profile with the gateway, marks it confirmed with the chosen
 * printer, and starts RunAsync on a thread-pool task whose CancellationTokenSource is held in
 * running. The fields running, worker, connecting and manuallyPaused are the shared connection
 * state that the buttons, the tray menu and the 10-second retry timer check before acting. Worker
 * status updates are marshalled to the UI thread and shown in the status label, in the tray
 * tooltip and, while the window is hidden, as balloon tips.
 */
using EvvaRia.Printing;
using EvvaRia.Printing.Windows;

namespace EvvaRia.PrintHelper;

/// <summary>Small, Dutch Windows support for the existing counter receipt printer. Configuration is protected by Windows.</summary>
internal sealed class PrinterForm : Form
{
    private readonly Label environment = new() { Text = "TEST — test.ticket.example", AutoSize = true };
    private readonly Label workplace = new() { Text = "Nog geen werkplek gekoppeld.", AutoSize = true, MaximumSize = new(620, 0) };
    /// <summary>
    /// Masked input that accepts at most 43 characters; PairAsync still trims the text and checks
    /// it with PrintCredential.IsValid before using it.
    /// </summary>
    private readonly TextBox pairingCode = new() { UseSystemPasswordChar = true, MaxLength = 43, Width = 320, AccessibleName = "Eenmalige koppelcode" };
    private readonly Button pair = new() { Text = "Werkplek koppelen", AutoSize = true };
    private readonly ComboBox printers = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 480, AccessibleName = "Lokale bonprinter" };
    private readonly Button refresh = new() { Text = "Printers vernieuwen", AutoSize = true };
    private readonly Button connect = new() { Text = "Printer opslaan en verbinden", AutoSize = true };
    /// <summary>
    /// Starts disabled because nothing is running yet; SetRunning switches it on and off together
    /// with the printer controls.
    /// </summary>
    private readonly Button stop = new() { Text = "Verbinding pauzeren", AutoSize = true, Enabled = false };
    private readonly Button changeWorkplace = new() { Text = "Andere of nieuwe werkplek koppelen", AutoSize = true };
    /// <summary>
    /// Status messages replace each other in this one label, and SetStatus compares against its
    /// current text to decide whether a balloon tip is needed.
    /// </summary>
    private readonly Label status = new() { Text = "Voer een koppelcode uit de EvvaRia-balie-instellingen in.", AutoSize = true, MaximumSize = new(620, 0), AccessibleRole = AccessibleRole.Alert };
    private readonly PrintWorkplaceCatalog catalog;
    private readonly PrintGateway gateway;
    private readonly PrinterInstallation installation;
    private readonly string environmentName;
    private readonly PrinterLifetime lifetime;
    private readonly Icon windowIcon;
    private readonly Icon trayIcon;
    private readonly NotifyIcon tray = new() { Text = "EvvaRia bonprinter — TEST", Visible = true };
    /// <summary>
    /// Started only after deferred initialization succeeds; each tick reconnects only under the
    /// conditions checked in the Tick handler below.
    /// </summary>
    private readonly System.Windows.Forms.Timer retry = new() { Interval = 10_000 };
    private readonly CheckBox autoStart = new() { Text = "Automatisch starten bij aanmelden op Windows", AutoSize = true };
    private readonly ToolStripMenuItem pauseMenu = new("Verbinding pauzeren");
    /// <summary>
    /// Null until a workplace is paired or read from the catalog, and cleared again when the user
    /// re-pairs; ConnectAsync refuses to run while either this or profile is null.
    /// </summary>
    private ProtectedPrintWorkplace? store;
    private LocalPrintProfile? profile;
    /// <summary>
    /// Non-null exactly while a worker loop has been started and not yet stopped; StopAsync owns
    /// its cancellation and disposal.
    /// </summary>
    private CancellationTokenSource? running;
    private Task? worker;
    /// <summary>
    /// connecting blocks re-entry while ConnectAsync is awaiting, initialized keeps the auto-start
    /// handler from writing back the value loaded at startup, initializationScheduled makes
    /// deferred initialization run once per form, and closing lets the second Close pass go
    /// through.
    /// </summary>
    private bool closing, initialized, initializationScheduled, manuallyPaused, connecting;

    /// <summary>Creates the printer helper from the installation context, not from Debug-versus-Release runtime guesses.</summary>
    public PrinterForm(PrinterInstallation installation, bool startInBackground)
    {
        this.installation = installation;
        // The lifetime object decides whether the window may be shown and whether closing the
        // window only hides it.
        lifetime = new PrinterLifetime(startInBackground);
        // Two separately sized icons are kept as fields because Dispose releases them after the
        // form has been torn down.
        windowIcon = PrinterBranding.CreateIcon(32);
        trayIcon = PrinterBranding.CreateIcon(16);
        Icon = windowIcon;
        tray.Icon = trayIcon;
        environmentName = PrinterEnvironmentSettings.Name(installation.Environment);
        // The origin for the installation's environment feeds the gateway, the catalog and the
        // environment check in ConnectAsync.
        Uri origin = PrinterEnvironmentSettings.Origin(installation.Environment);
        gateway = new PrintGateway(origin);
        environment.Text = $"{environmentName} — {origin.Host}";
        tray.Text = $"EvvaRia bonprinter — {environmentName}";
        Text = $"EvvaRia — bonprinter ({environmentName})";
        Width = 700; Height = 510; MinimumSize = new(600, 450);
        Font = new("Segoe UI", 10); StartPosition = FormStartPosition.CenterScreen;
        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(20) };
        content.Controls.AddRange([environment, workplace, new Label { Text = "Eenmalige koppelcode", AutoSize = true }, pairingCode, pair,
            new Label { Text = "Bonprinter op deze pc", AutoSize = true }, printers, refresh, connect, stop, changeWorkplace, status, autoStart,
            new Label { Text = "Sluiten verbergt dit venster; de helper blijft bij de klok werken. Kies daar Afsluiten om te stoppen.\nEen geslaagde verzending betekent: aangeboden aan Windows. Controleer zelf papier en afsnijden.", AutoSize = true, MaximumSize = new(620, 0) }]);
        Controls.Add(content);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Openen / printer wijzigen", null, (_, _) => OpenWindow());
        menu.Items.Add(pauseMenu);
        menu.Items.Add(new ToolStripSeparator());
        // Asks for confirmation because exiting stops automatic printing until the helper is
        // started again.
        menu.Items.Add("Afsluiten", null, (_, _) =>
        {
            if (MessageBox.Show(this, "De printerhelper afsluiten? Tickets worden dan niet meer automatisch afgedrukt totdat je hem weer opent.",
                "EvvaRia bonprinter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The exit request is recorded on lifetime before Close, so the
            // KeepRunningOnWindowClose check in OnClosing runs after it.
            lifetime.RequestExit();
            Close();
        });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => OpenWindow();
        // Acts as a toggle: a running connection is stopped, which also sets the manual pause,
        // while a stopped one clears the pause and tries to connect.
        pauseMenu.Click += async (_, _) =>
        {
            if (running is not null) await StopAsync();
            else { manuallyPaused = false; await ConnectAsync(); }
        };
        retry.Tick += async (_, _) =>
        {
            // Reconnects only a confirmed profile that the user has not paused and that is neither
            // running nor mid-connect, so a paired but unconfirmed workplace is never activated by
            // the timer.
            if (!manuallyPaused && profile?.Confirmed == true && running is null && !connecting) await ConnectAsync();
        };
        autoStart.CheckedChanged += (_, _) =>
        {
            // During initialization Checked is set from the installation before initialized
            // becomes true, so that assignment does not write the same value back.
            if (!initialized) return;
            try { installation.SetStartsWithWindows(autoStart.Checked); }
            catch (Exception error) when (Expected(error)) { status.Text = "De Windows-opstartinstelling kon niet worden gewijzigd."; }
        };
        // Profiles live in a directory derived from local application data and the environment, so
        // each environment keeps its own workplace.
        catalog = new(PrinterEnvironmentSettings.ProfileDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), installation.Environment), origin);
        pair.Click += async (_, _) => await PairAsync();
        connect.Click += async (_, _) => { manuallyPaused = false; await ConnectAsync(); };
        stop.Click += async (_, _) => await StopAsync();
        changeWorkplace.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, "Trek de oude printerkoppeling eerst in via EvvaRia. Wil je deze helper daarna opnieuw koppelen?\n\nEen al aan Windows aangeboden bon kan nog uit de printer komen. Het oude printjournaal blijft bewaard.",
                "Printer opnieuw koppelen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The worker is stopped before the local binding is deactivated, so no poll runs
            // against a binding that is being removed.
            await StopAsync();
            catalog.DeactivateLocalBinding();
            // Clearing profile also makes a still-pending ConnectAsync return early through its
            // reference check, and ShowProfile re-enables the pairing controls.
            profile = null; store = null; ShowProfile();
        };
        refresh.Click += (_, _) => RefreshPrinters();
        FormClosing += OnClosing;
    }

    /// <summary>Populates Windows and activation state only after Windows has fully created the window.</summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle can be created more than once, for example when it is recreated, but the
        // deferred initialization must be scheduled only once.
        if (initializationScheduled) return;
        initializationScheduled = true;
        // BeginInvoke defers the work until the message loop is running, so the window exists
        // before profile and printer state are loaded.
        _ = BeginInvoke(new Action(async () =>
        {
            try
            {
                autoStart.Checked = installation.StartsWithWindows;
                // Printers are listed before ShowProfile because ShowProfile only selects the
                // saved printer when that name is already among the items.
                RefreshPrinters(); store = catalog.ReadActive(); profile = store?.ReadProfile(); ShowProfile();
                initialized = true;
                // Connects automatically only when the profile is confirmed and its saved printer
                // is still installed; otherwise a hidden helper asks the user to open it.
                if (profile?.Confirmed == true && printers.SelectedItem is string) await ConnectAsync();
                else if (!lifetime.WindowVisible) Notify("Open de helper bij de klok om de bonprinter te kiezen of te koppelen.");
                // The retry timer is not started when loading the profile fails, so nothing
                // reconnects without a readable profile.
                retry.Start();
            }
            catch (Exception error) when (Expected(error))
            {
                status.Text = "Het beveiligde werkplekprofiel kon niet worden geopend. Er wordt niets afgedrukt.";
                Notify(status.Text);
            }
        }));
    }

    protected override void SetVisibleCore(bool value)
    {
        // While lifetime says the window must stay hidden, a request to show still creates the
        // handle, which triggers initialization, but keeps the form invisible; this is how a
        // background start initializes without appearing.
        if (!lifetime.WindowVisible && value) { if (!IsHandleCreated) CreateHandle(); base.SetVisibleCore(false); return; }
        base.SetVisibleCore(value);
    }
    /// <summary>
    /// lifetime.ShowWindow comes first so that SetVisibleCore lets the following Show through.
    /// </summary>
    private void OpenWindow() { lifetime.ShowWindow(); Show(); WindowState = FormWindowState.Normal; Activate(); }

    /// <summary>Lists Windows queues. The default queue is a convenience, not an authorization to print.</summary>
    private void RefreshPrinters()
    {
        // The list is left untouched while connected; the running worker already holds its printer
        // name and the combo box is disabled.
        if (running is not null) return;
        // Keeps the current selection, otherwise the saved printer; if that queue no longer exists
        // nothing is selected, so no other queue is chosen silently.
        string? selected = printers.SelectedItem as string ?? profile?.PrinterName;
        printers.Items.Clear(); printers.Items.AddRange(WindowsPdfTicketPrinter.InstalledPrinters());
        if (selected is not null && printers.Items.Contains(selected)) printers.SelectedItem = selected;
    }

    private void ShowProfile()
    {
        workplace.Text = profile is null ? "Nog geen werkplek gekoppeld." : $"{profile.OrganizationName} — {profile.WorkplaceName}";
        // Pairing is only possible without a profile; re-pairing goes through the change-workplace
        // button.
        pairingCode.Enabled = pair.Enabled = profile is null;
        if (profile?.PrinterName is { } printer && printers.Items.Contains(printer)) printers.SelectedItem = printer;
        if (profile is not null) status.Text = $"Controleer {environmentName}, de organisatie en werkplek. Kies de bonprinter en verbind.";
    }

    /// <summary>Redeems the one-time code against the existing server-owned activation preview.</summary>
    private async Task PairAsync()
    {
        if (profile is not null) return;
        if (printers.SelectedItem is not string printer) { status.Text = "Kies eerst de lokale bonprinter."; return; }
        var credential = pairingCode.Text.Trim();
        if (!PrintCredential.IsValid(credential)) { status.Text = "Plak de volledige eenmalige koppelcode uit de balie-instellingen."; return; }
        pair.Enabled = false;
        try
        {
            // The pairing request is cut off after 20 seconds and then lands in the catch block as
            // a failed pairing.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var paired = await gateway.PairAsync(new(credential), timeout.Token);
            // The profile is saved unconfirmed first; it is confirmed only after a successful
            // activation in ConnectAsync.
            profile = new(paired.Binding, paired.Credential, paired.OrganizationName, paired.WorkplaceName, printer, false);
            store = catalog.Save(profile); ShowProfile();
            // If the user declines, the unconfirmed profile stays saved: the retry timer ignores
            // it, but the connect button can still activate it.
            if (MessageBox.Show(this, $"Koppel deze pc aan {environment.Text}?\n\nOrganisatie: {paired.OrganizationName}\nBalie: {paired.WorkplaceName}\nPrinter: {printer}",
                "Bevestig de printerwerkplek", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) await ConnectAsync();
            else status.Text = "Niet geactiveerd. Controleer de werkplek; de tijdelijke activering verloopt na één minuut.";
        }
        catch (Exception error) when (Expected(error)) { status.Text = "Koppelen is niet gelukt. Controleer de verbinding en maak zo nodig een nieuwe koppelcode."; }
        finally { pairingCode.Clear(); pair.Enabled = profile is null; }
    }

    /// <summary>Activates, then runs the existing server-long-poll/local-Windows-print loop.</summary>
    private async Task ConnectAsync()
    {
        // The connecting flag matters because the awaits below let the timer, tray menu and
        // buttons call in again before this attempt finishes.
        if (connecting || running is not null || profile is null || store is null) return;
        // A profile whose binding points at another environment's origin is never activated here.
        if (profile.Binding.Origin != PrinterEnvironmentSettings.Origin(installation.Environment))
        {
            status.Text = "Dit printerprofiel hoort bij een andere omgeving. Er wordt niet verbonden."; return;
        }
        // The user must pick a queue explicitly; an empty selection stops here instead of falling
        // back to the Windows default.
        if (printers.SelectedItem is not string selected) { status.Text = "Kies de bonprinter; de Windows-standaardprinter wordt niet automatisch gebruikt."; return; }
        connect.Enabled = false; connecting = true;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Keeps the profile instance being activated so the reference check after the await
            // can tell whether it was replaced meanwhile.
            var activating = profile;
            await gateway.ActivateAsync(profile.Credential, timeout.Token);
            // Another workplace chosen while the call was pending cleared or replaced the profile;
            // the activation then belongs to a binding that is gone.
            if (!ReferenceEquals(profile, activating)) return;
            // The with expression creates a new record holding the selected printer and the
            // confirmation, which is then persisted through the store.
            profile = profile with { PrinterName = selected, Confirmed = true };
            store.SaveProfile(profile);
            // The token source is handed to running and is cancelled and disposed by StopAsync.
            var connection = new CancellationTokenSource();
            running = connection; SetRunning(true); status.Text = "Verbonden. Wacht op een printopdracht van deze EvvaRia-balie.";
            // The worker gets local copies, so later changes to the profile or store fields on the
            // UI thread do not reach the running loop.
            var selectedProfile = profile; var selectedStore = store;
            worker = Task.Run(() => RunAsync(selectedProfile, selectedStore, connection.Token));
        }
        catch (PrintTransportException error) when (error.StatusCode is 401 or 403)
        {
            // An authorization refusal counts as a manual pause, so the retry timer does not keep
            // reactivating a binding the server rejected.
            manuallyPaused = true;
            status.Text = "De koppeling is niet meer toegestaan. Controleer de balie-instellingen en verbind daarna bewust opnieuw.";
            tray.Text = $"EvvaRia {environmentName} — koppeling geblokkeerd";
            connect.Enabled = true;
        }
        catch (PrintTransportException error) when (!PrinterConnectionRunner.IsTemporaryTransportFailure(error))
        {
            // A non-temporary transport failure also pauses, so only an explicit connect or resume
            // retries it.
            manuallyPaused = true;
            status.Text = "Verbinden is gestopt door een fout. Controleer de helper en de balie-instellingen voordat je opnieuw verbindt.";
            tray.Text = $"EvvaRia {environmentName} — gestopt na fout";
            connect.Enabled = true;
        }
        catch (Exception error) when (Expected(error))
        {
            // Startup may happen before Windows networking is ready. Keep the profile
            // and do not lose the selected printer; the retry timer and Verbinden can recover.
            status.Text = "Verbinden is niet gelukt. De helper probeert opnieuw. Controleer zo nodig de balie-instellingen.";
            // manuallyPaused stays unchanged here, so the retry timer tries again about every 10
            // seconds.
            tray.Text = $"EvvaRia {environmentName} — geen verbinding";
            connect.Enabled = true;
        }
        finally { connecting = false; }
    }

    /// <summary>
    /// Builds one PrintAgentWorker for the captured profile and store and lets the runner call its
    /// PollOnceAsync repeatedly, reporting each state through SetStatus with the same token.
    /// </summary>
    private Task RunAsync(LocalPrintProfile selected, ProtectedPrintWorkplace selectedStore, CancellationToken token) =>
        PrinterConnectionRunner.RunAsync(
            new PrintAgentWorker(gateway, selected.Binding, selected.Credential, selected.PrinterName,
                new WindowsPdfTicketPrinter(), selectedStore).PollOnceAsync,
            update => SetStatus(update, token), token);

    /// <summary>Animates no progress; displays only the state returned by the bounded worker.</summary>
    private void SetStatus(PrinterConnectionStatus update, CancellationToken token)
    {
        // Updates arrive from the worker thread; once the form is gone or has no handle there is
        // nothing to marshal to.
        if (IsDisposed || !IsHandleCreated) return;
        _ = BeginInvoke(new Action(() =>
        {
            // Drops updates queued before a pause cancelled this connection, so a late message
            // cannot overwrite the pause status.
            if (token.IsCancellationRequested) return;
            // The connection state wins over the poll outcome: for example, state Reconnecting
            // with outcome Submitted shows the reconnect message, and the outcome is read only for
            // the remaining states.
            var message = update.State switch
            {
                PrinterConnectionState.Reconnecting => "Geen beveiligde verbinding. Er wordt niets nieuws afgedrukt; opnieuw verbinden wordt geprobeerd.",
                PrinterConnectionState.AuthorizationBlocked => "De koppeling is niet meer toegestaan. Controleer de balie-instellingen en pauzeer deze verbinding voordat je bewust opnieuw verbindt.",
                PrinterConnectionState.Faulted => "De printerverbinding is gestopt door een fout. Pauzeer de verbinding en controleer de helper voordat je opnieuw verbindt.",
                _ => update.Outcome switch
                {
                    PrintPollOutcome.Submitted => "Ticket aangeboden aan Windows. Controleer de bonprinter.",
                    PrintPollOutcome.Unknown => "Afdrukuitkomst onzeker. Niet automatisch opnieuw afdrukken; controleer papier en bestelling.",
                    PrintPollOutcome.PrinterUnavailable => "De gekozen bonprinter is niet beschikbaar. Pauzeer en kies de printer opnieuw.",
                    PrintPollOutcome.NotSubmitted => "De opdracht is niet afgedrukt. Controleer de melding bij de balieknop.",
                    _ => "Verbonden. Wacht op een printopdracht van deze EvvaRia-balie."
                }
            };
            tray.Text = $"EvvaRia {environmentName} — {update.State switch
            {
                PrinterConnectionState.Connected => "verbonden",
                PrinterConnectionState.AuthorizationBlocked => "koppeling geblokkeerd",
                PrinterConnectionState.Faulted => "gestopt na fout",
                _ => "geen verbinding"
            }}";
            var changed = status.Text != message; status.Text = message;
            // A balloon appears only when the message changed while the window is hidden, and only
            // for an uncertain outcome, an unavailable printer, a refused binding or a faulted
            // state; repeated Unknown outcomes therefore give one balloon.
            if (changed && !lifetime.WindowVisible && (message.Contains("onzeker", StringComparison.Ordinal)
                || message.Contains("niet beschikbaar", StringComparison.Ordinal)
                || message.Contains("niet meer toegestaan", StringComparison.Ordinal)
                || update.State == PrinterConnectionState.Faulted))
                Notify(message);
        }));
    }

    /// <summary>
    /// Shows the tip for 8000 milliseconds with a warning icon.
    /// </summary>
    private void Notify(string message) => tray.ShowBalloonTip(8000, "EvvaRia bonprinter", message, ToolTipIcon.Warning);

    private void SetRunning(bool active)
    {
        // Printer choice and connect are locked while running, so the active worker's printer
        // cannot change underneath it.
        stop.Enabled = active; printers.Enabled = refresh.Enabled = connect.Enabled = !active;
        pauseMenu.Text = active ? "Verbinding pauzeren" : "Verbinding hervatten";
        tray.Text = $"EvvaRia {environmentName}" + (active ? " — verbonden" : " — gepauzeerd");
    }

    private async Task StopAsync()
    {
        // The pause is set before waiting, so the retry timer cannot start a new connection while
        // this one winds down.
        manuallyPaused = true;
        var connection = running;
        bool stoppedCleanly = false;
        try
        {
            connection?.Cancel();
            // With no connection running, no cancellation is signalled and the runner is given
            // whatever worker is held, possibly null, with CancellationToken.None.
            stoppedCleanly = await PrinterConnectionRunner.WaitForStopAsync(
                worker, connection?.Token ?? CancellationToken.None);
        }
        finally { connection?.Dispose(); running = null; worker = null; SetRunning(false);
            // If waiting throws, stoppedCleanly stays false and the error text is shown, while the
            // finally block still resets the connection state.
            status.Text = stoppedCleanly
                ? "De printerverbinding is gepauzeerd. Er worden geen nieuwe opdrachten opgehaald."
                : "De printerverbinding is gepauzeerd na een fout. Controleer de helper voordat je opnieuw verbindt."; }
    }

    private async void OnClosing(object? sender, FormClosingEventArgs args)
    {
        // The final Close call below raises this event again; closing lets that pass finish
        // without repeating the shutdown.
        if (closing) return;
        bool forcedClose = args.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing;
        // When lifetime keeps the helper running, closing only hides the window and the connection
        // continues.
        if (lifetime.KeepRunningOnWindowClose(forcedClose))
        {
            args.Cancel = true;
            Hide();
            return;
        }

        retry.Stop();
        // A forced close does not wait for the worker; it only signals cancellation and lets the
        // close go ahead immediately.
        if (forcedClose)
        {
            // Faster, forced shutdown from Windows or Task Manager; the running job is not resumed.
            running?.Cancel();
            closing = true;
            tray.Visible = false;
            return;
        }

        // An ordinary exit cancels this first close and disables the form until the worker has
        // stopped.
        args.Cancel = true; Enabled = false;
        await StopAsync();
        closing = true;
        // The gateway is disposed only after the worker has stopped, so no running poll uses a
        // disposed gateway.
        gateway.Dispose();
        // Enabled again first: Mono's WinForms ignores Close on a disabled form, where Windows
        // closes it.
        Enabled = true;
        Close();
    }
    protected override void Dispose(bool disposing)
    {
        // The tray icon is hidden before disposal so it disappears from the notification area
        // along with its menu.
        if (disposing) { retry.Dispose(); tray.Visible = false; tray.ContextMenuStrip?.Dispose(); tray.Dispose(); }
        base.Dispose(disposing);
        // The icons are released only after base.Dispose has torn down the form that displays
        // windowIcon.
        if (disposing) { windowIcon.Dispose(); trayIcon.Dispose(); }
    }

    /// <summary>
    /// Filters the catch clauses above: only failures the runner classifies as expected are turned
    /// into status text, and any other exception is not caught.
    /// </summary>
    private static bool Expected(Exception error) => PrinterConnectionRunner.IsExpectedFailure(error);
}

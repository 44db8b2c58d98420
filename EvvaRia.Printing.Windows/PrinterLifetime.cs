/*
 * Tracks whether the helper window is shown and whether exit was requested; closing the window
 * only hides it, unless the session is ending or exit was requested.
 */
namespace EvvaRia.Printing.Windows;

public sealed class PrinterLifetime(bool startInBackground)
{
    public bool WindowVisible { get; private set; } = !startInBackground;
    public bool ExitRequested { get; private set; }
    public void ShowWindow() => WindowVisible = true;
    public void HideWindow() => WindowVisible = false;
    public void RequestExit() => ExitRequested = true;

    public bool KeepRunningOnWindowClose(bool sessionEnding)
    {
        if (sessionEnding || ExitRequested) return false;
        HideWindow();
        return true;
    }
}

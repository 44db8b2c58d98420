namespace EvvaRia.Printing.Windows;

/// <summary>
/// Starts the installed helper when the user signs in to Windows.
/// </summary>
public interface IPrinterStartupRegistration
{
    bool IsEnabled(string executable);
    void SetEnabled(string executable, bool enabled);
}

// Stand-in for what WinForms of .NET has and WinForms of .NET Framework lacks:
// Application.SetHighDpiMode and its HighDpiMode. Compiled into the PrintHelper only.
namespace System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware
}

internal static class HighDpiModeApplication
{
    extension(Application)
    {
        /// <summary>
        /// Changes nothing and answers false: a .NET Framework program takes its DPI awareness from
        /// its manifest, before any code runs.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}

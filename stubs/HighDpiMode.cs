// Stand-in for System.Windows.Forms.HighDpiMode and Application.SetHighDpiMode, which .NET 8's
// Windows Forms has and net48 lacks. net48 cannot change the DPI mode at run time, so the call
// reports false, as .NET does when the mode could not be set.
namespace System.Windows.Forms;

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class ApplicationHighDpiModeExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}

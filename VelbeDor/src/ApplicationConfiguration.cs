/// <summary>
/// Enables visual styles, GDI text rendering and per-monitor DPI awareness; must run before any
/// window is created.
/// </summary>
internal static class ApplicationConfiguration
{
  public static void Initialize()
  {
    System.Windows.Forms.Application.EnableVisualStyles();
    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    System.Windows.Forms.Application.SetHighDpiMode(
      System.Windows.Forms.HighDpiMode.PerMonitorV2);
  }
}

using System.Windows.Forms;

internal static class ApplicationConfiguration {
	/// <summary>
	///  Initializes application configuration.
	/// </summary>
	public static void Initialize() {
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.SetHighDpiMode(HighDpiMode.SystemAware);
	}
}

namespace WelviNor;

static class Program {
    /// <summary>
    /// Entry point. Default (no args) → install. <c>--uninstall</c> → removal.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        ApplicationConfiguration.Initialize();

        // Only the first argument is checked, and the match is exact and case-sensitive; any other
        // argument falls through to install.
        if (args is { Length: >= 1 } && args[0] == "--uninstall") {
            Application.Run(new UninstallWindow());
            return;
        }

        Application.Run(new SetupWindow());
    }
}

/*
 * Runs an update server process for the "app" test collection and sends the app's HTTPS through
 * it. The constructor starts the server, reads its first output line for the address, trusts its
 * certificate, and only then sets https_proxy. The proxy can only be set after that line is read.
 * Publish and Unpublish change what the server offers by writing to or clearing Root, and Dispose
 * kills the process once the collection is done.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace BrinorexMax.Tests;

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<UpdateServerFixture> { }

/// <summary>
/// Starts the stand-in update server (stubs/UpdateServer) on a free port, trusts its certificate
/// for this HOME and points the app's HTTPS at it through https_proxy, before the app's first
/// request.
/// </summary>
public sealed class UpdateServerFixture : IDisposable
{
    /// <summary>
    /// First throws when the test assembly has no "UpdateServer" metadata, so the fixture fails
    /// before anything starts.
    /// </summary>
    private readonly string server = typeof(UpdateServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(attribute => attribute.Key == "UpdateServer").Value!;
    private readonly Process process;

    public string Root { get; } = Gui.NewFolder();

    public UpdateServerFixture()
    {
        string certificate = Path.Combine(Gui.NewFolder(), "update-server.pem");
        // Port 0 lets the server choose a free port; standard output is redirected so its
        // announcement can be read below.
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" serve 0 \"{Root}\" \"{certificate}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        string listening = process.StandardOutput.ReadLine() ?? "";
        // A server that exits before writing gives null, read as "", and the fixture fails with
        // that text.
        if (!listening.StartsWith("Listening on ")) throw new InvalidOperationException("The update server did not start: " + listening);
        Run("cert-sync", $"--user \"{certificate}\"");
        Environment.SetEnvironmentVariable("https_proxy", "http://" + listening.Substring("Listening on ".Length));
    }

    public void Publish(string setup) => Run("dotnet", $"\"{server}\" publish \"{Root}\" \"{setup}\"");

    public void Unpublish()
    {
        // Only subdirectories of Root are removed; files directly in Root stay.
        foreach (var entry in Directory.EnumerateDirectories(Root)) Directory.Delete(entry, true);
    }

    private static void Run(string program, string arguments)
    {
        using var run = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is drained before WaitForExit so a full pipe cannot block the child process.
        run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        if (run.ExitCode != 0) throw new InvalidOperationException($"{program} {arguments} failed with {run.ExitCode}.");
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

// Stand-in for Windows' WScript.Shell COM object, which these machines lack. Under Mono,
// Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") returns this class. A shortcut
// is kept as a text file of "Name=Value" lines holding the members the setup and the uninstaller
// use; CreateShortcut on an existing file reads them back.
using System.Runtime.InteropServices;

namespace WelviNor;

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public WshShortcut CreateShortcut(string path) => new(path);
}

public sealed class WshShortcut
{
    private readonly string path;

    internal WshShortcut(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        var values = File.ReadAllLines(path).Select(line => line.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
        string Read(string name) => values.TryGetValue(name, out var value) ? value : "";
        TargetPath = Read(nameof(TargetPath));
        WorkingDirectory = Read(nameof(WorkingDirectory));
        IconLocation = Read(nameof(IconLocation));
        Description = Read(nameof(Description));
    }

    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";
    public string Description { get; set; } = "";

    public void Save() => File.WriteAllLines(path, new[]
    {
        $"{nameof(TargetPath)}={TargetPath}",
        $"{nameof(WorkingDirectory)}={WorkingDirectory}",
        $"{nameof(IconLocation)}={IconLocation}",
        $"{nameof(Description)}={Description}"
    });
}

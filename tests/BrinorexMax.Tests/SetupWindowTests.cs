/*
 * Tests the setup program: its start modes, a fresh install, an update over an existing install,
 * refused destinations and how a typed destination becomes the install folder. RunSetup drives a
 * real SetupWindow and returns the text of every message box, answering them in order. The results
 * are checked against the embedded package's own hash list, the install manifest, the current-user
 * Uninstall registry key and the two shortcut files. UninstallWindowTests reuse RunSetup,
 * PackageHashes, Sha256 and both constants to set up and inspect an installed copy.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using WelviNor;
using Xunit;
using static BrinorexMax.Tests.Gui;

namespace BrinorexMax.Tests;

public sealed class SetupWindowTests
{
    /// <summary>
    /// The registry key whose presence marks an installed copy; tests read InstallLocation and
    /// UninstallString from it and expect it gone after uninstall.
    /// </summary>
    internal const string ProductKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BRINOREX-MAX-Desktop";
    /// <summary>
    /// Joined with Path.Combine onto a chosen base, so on a '/' system it yields base/BRINOREX
    /// DIGITAL/BRINOREX MAX.
    /// </summary>
    internal const string InstallFolderPart = "BRINOREX DIGITAL/BRINOREX MAX";

    /// <summary>
    /// With false, DeleteSubKeyTree does not throw when the key is absent, so every test starts
    /// with nothing registered.
    /// </summary>
    public SetupWindowTests() => Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);

    /// <summary>
    /// Opens the setup as a plain start does, types the destination, picks the icon and clicks the
    /// install button, answering its message boxes. The Start-menu shortcut lands in the working
    /// folder, which is set to startMenu.
    /// </summary>
    internal static List<string> RunSetup(string? destination, string icon, string startMenu, params string[] answers)
    {
        Environment.CurrentDirectory = startMenu;
        using var window = new SetupWindow();
        window.Show();
        // A null destination keeps whatever the window filled in, which on a second run is the
        // registered folder.
        if (destination != null) Find<TextBox>(window).Text = destination;
        // Matches by caption prefix, so "Neon" picks the radio button whose caption begins with
        // that word.
        Find<RadioButton>(window, choice => choice.Text.StartsWith(icon)).PerformClick();
        // Matched by suffix because the caption's first word depends on the mode, install or
        // update, as the tests assert.
        var shown = Answering(() => Find<Button>(window, button => button.Text.EndsWith("BRINOREX MAX")).PerformClick(), answers);
        // Lets messages queued by the install finish before the caller inspects the disk.
        Application.DoEvents();
        return shown;
    }

    internal static Dictionary<string, string> PackageHashes()
    {
        // The payload is a zip embedded as a manifest resource, and its PayloadHashes.json maps
        // each package path to its SHA-256; that map is the reference every install check compares
        // with.
        using var zip = new ZipArchive(typeof(SetupWindow).Assembly.GetManifestResourceStream("BrinorexMax.Payload")!);
        using var reader = new StreamReader(zip.GetEntry("PayloadHashes.json")!.Open());
        return JsonSerializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd())!;
    }

    internal static string Sha256(string file)
    {
        using var sha = SHA256.Create();
        // BitConverter gives uppercase pairs split by dashes, so removing the dashes leaves 64
        // uppercase hex digits, the form compared case-sensitively with the recorded hashes.
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
    }

    [Fact]
    public void Plain_start_opens_in_install_mode_on_the_default_folder_with_four_icons_and_uninstall_opens_its_window()
    {
        // Runs the real entry point with no arguments; the default folder stays a drive path even
        // on a '/' system because it is only shown, not resolved.
        RunProgram(typeof(SetupWindow).Assembly, new string[0], window =>
        {
            Assert.IsType<SetupWindow>(window);
            Assert.Equal(@"C:\BRINOREX DIGITAL\BRINOREX MAX", Find<TextBox>(window).Text);
            Assert.Contains(All(window), control => control is Button && control.Text == "Установить BRINOREX MAX");
            Assert.Equal(4, All(window).OfType<RadioButton>().Count());
            Assert.Equal(4, All(window).OfType<PictureBox>().Count(picture => picture.Image != null));
        });
        // The same assembly opens the uninstall window instead when given --uninstall.
        RunProgram(typeof(SetupWindow).Assembly, new[] { "--uninstall" }, window => Assert.IsType<UninstallWindow>(window));
    }

    /// <summary>Starts a copy of the setup exe in an AppDomain whose base is the copy's folder.</summary>
    public sealed class LoneRunner : MarshalByRefObject
    {
        /// <summary>
        /// Runs inside the other domain and returns only the title string, which crosses the domain
        /// boundary by value.
        /// </summary>
        public string Run(string setup)
        {
            string title = "";
            RunProgram(Assembly.LoadFrom(setup), new string[0], window => title = window.Text);
            return title;
        }
    }

    [Fact]
    public void Setup_exe_copied_alone_into_an_empty_folder_opens_its_window()
    {
        // A fresh folder with only the copied exe in it checks that the setup starts with no other
        // files beside it.
        string setup = Path.Combine(NewFolder(), "BRINOREX-MAX-Setup.exe");
        File.Copy(typeof(SetupWindow).Assembly.Location, setup);
        Assert.StartsWith("BRINOREX MAX", InDomain(Path.GetDirectoryName(setup)!, (LoneRunner runner) => runner.Run(setup)));
    }

    [Fact]
    public void Fresh_install_extracts_the_package_records_it_and_makes_both_shortcuts()
    {
        string baseFolder = NewFolder(), startMenu = NewFolder();
        // A fresh install shows one message box, answered with OK.
        var shown = RunSetup(baseFolder, "Neon", startMenu, "OK");

        string path = Path.Combine(baseFolder, InstallFolderPart);
        Assert.Equal(new[] { "Готово: BRINOREX MAX установлен. Папка data сохранена.\nАвтозапуск и службы не добавлены." }, shown);
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(path, ".brinorex-max-install.json")));
        Assert.Equal("BRINOREX MAX Desktop", manifest.RootElement.GetProperty("Product").GetString());
        Assert.Equal("0.4.11", manifest.RootElement.GetProperty("Version").GetString());
        // Recorded paths use backslashes; turning them into '/' makes them match the payload keys
        // and lets Path.Combine find the files here.
        var recorded = manifest.RootElement.GetProperty("Files").EnumerateArray()
            .ToDictionary(file => file.GetProperty("Path").GetString()!.Replace('\\', '/'), file => file.GetProperty("Sha256").GetString()!);
        // Sorting both sides by key makes the comparison ignore order, so this passes only when
        // the manifest lists exactly the payload's files with the same hashes.
        Assert.Equal(PackageHashes().OrderBy(pair => pair.Key), recorded.OrderBy(pair => pair.Key));
        Assert.All(recorded, file => Assert.Equal(file.Value, Sha256(Path.Combine(path, file.Key))));
        Assert.True(File.Exists(Path.Combine(path, "Uninstall-BRINOREX-MAX.exe")));

        using var key = Registry.CurrentUser.OpenSubKey(ProductKey)!;
        Assert.Equal(path, key.GetValue("InstallLocation"));
        // The uninstaller path is quoted, joined with '/', and followed by the --uninstall
        // argument that makes the exe open its uninstall window.
        Assert.Equal($"\"{path}/Uninstall-BRINOREX-MAX.exe\" --uninstall", key.GetValue("UninstallString"));
        foreach (var shortcut in new[] { Path.Combine(startMenu, "BRINOREX MAX.lnk"), Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Desktop", "BRINOREX MAX.lnk") })
        {
            // Opening an existing shortcut path reads back the values the setup saved.
            var link = new WScriptShell().CreateShortcut(shortcut);
            Assert.Equal(Path.Combine(path, "BRINOREX-MAX.exe"), link.TargetPath);
            // The ",0" suffix selects the first icon in the .ico file.
            Assert.Equal(Path.Combine(path, "Icons", "BRINOREX-MAX-Neon.ico") + ",0", link.IconLocation);
        }
    }

    [Fact]
    public void Second_run_offers_the_update_on_the_registered_folder_and_keeps_data()
    {
        string baseFolder = NewFolder(), startMenu = NewFolder();
        RunSetup(baseFolder, "Classic", startMenu, "OK");
        string path = Path.Combine(baseFolder, InstallFolderPart);
        // The data file and the damaged exe set up what the update must keep and what it must
        // repair.
        Directory.CreateDirectory(Path.Combine(path, "data"));
        File.WriteAllText(Path.Combine(path, "data", "profile.json"), "{}");
        File.WriteAllText(Path.Combine(path, "BRINOREX-MAX.exe"), "damaged");

        // This window is opened only to check that the registered folder and update mode are
        // detected, and is disposed before RunSetup opens its own.
        using (var window = new SetupWindow())
        {
            window.Show();
            Assert.Equal(path, Find<TextBox>(window).Text);
            Assert.Contains(All(window), control => control is Button && control.Text == "Обновить BRINOREX MAX");
        }
        // "Yes" accepts the prompt about the existing install and "OK" closes the completion
        // message, hence two boxes.
        var shown = RunSetup(null, "Classic", startMenu, "Yes", "OK");

        Assert.Equal(2, shown.Count);
        Assert.StartsWith("Обновление: Уже найдена установка", shown[0]);
        Assert.Equal("{}", File.ReadAllText(Path.Combine(path, "data", "profile.json")));
        // The damaged exe is overwritten with the package copy, while the data folder above is
        // left as it was.
        Assert.Equal(PackageHashes()["BRINOREX-MAX.exe"], Sha256(Path.Combine(path, "BRINOREX-MAX.exe")));
    }

    [Fact]
    public void Empty_or_relative_destination_is_refused_and_nothing_is_written()
    {
        string startMenu = NewFolder();
        // An empty path and a relative path fail with different messages, each in a single box.
        Assert.Equal(new[] { "BRINOREX MAX: Установка не завершена:\nУкажи диск или каталог установки." }, RunSetup("", "Classic", startMenu, "OK"));
        Assert.Equal(new[] { "BRINOREX MAX: Установка не завершена:\nНужен полный путь, например D:\\." }, RunSetup("tries/relative", "Classic", startMenu, "OK"));
        // Neither refusal writes a shortcut into the working folder or registers anything.
        Assert.Empty(Directory.EnumerateFileSystemEntries(startMenu));
        Assert.Null(Registry.CurrentUser.OpenSubKey(ProductKey));
    }

    [Fact]
    public void Destination_is_mapped_onto_the_family_and_product_folders()
    {
        using var window = new SetupWindow();
        // ResolveInstallFolder is private, so the test reaches it by reflection.
        var resolve = typeof(SetupWindow).GetMethod("ResolveInstallFolder", BindingFlags.Instance | BindingFlags.NonPublic)!;
        string Resolve(string input) => (string)resolve.Invoke(window, new object[] { input })!;
        // A bare base gets both folder names appended; a path already ending in the product name
        // gets the family folder inserted before it; a path ending in the family folder gets the
        // product appended; a full family/product path is kept as given.
        Assert.Equal("/BRINOREX DIGITAL/BRINOREX MAX", Resolve("/"));
        Assert.Equal("/srv/Apps/BRINOREX DIGITAL/BRINOREX MAX", Resolve("/srv/Apps"));
        Assert.Equal("/srv/Apps/BRINOREX DIGITAL/BRINOREX MAX", Resolve("/srv/Apps/BRINOREX MAX"));
        Assert.Equal("/srv/BRINOREX DIGITAL/BRINOREX MAX", Resolve("/srv/BRINOREX DIGITAL/BRINOREX MAX"));
        Assert.Equal("/srv/BRINOREX DIGITAL/BRINOREX MAX", Resolve("/srv/BRINOREX DIGITAL"));
    }
}

/*
 * Tests the uninstaller against a copy just installed by SetupWindowTests.RunSetup, which has then
 * been changed: user data, an extra file and one altered package file. Each uninstall runs in an
 * AppDomain based on the install folder, answers its message boxes in order and returns their
 * texts. The tests check which package files, additions and data survive under each combination of
 * the two checkboxes, that refusals and a missing or tampered manifest remove nothing they should
 * not, and that the registry key and shortcuts go away.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using WelviNor;
using Xunit;
using static BrinorexMax.Tests.Gui;

namespace BrinorexMax.Tests;

public sealed class UninstallWindowTests
{
    /// <summary>
    /// Field initializers run for each test instance, so each test gets its own install and
    /// Start-menu folders.
    /// </summary>
    private readonly string baseFolder = NewFolder(), startMenu = NewFolder();
    private readonly string folder;

    public UninstallWindowTests()
    {
        // Any registration left from an earlier test would put the setup into update mode, so it
        // is cleared before installing.
        Registry.CurrentUser.DeleteSubKeyTree(SetupWindowTests.ProductKey, false);
        SetupWindowTests.RunSetup(baseFolder, "Bubble", startMenu, "OK");
        folder = Path.Combine(baseFolder, SetupWindowTests.InstallFolderPart);
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "data", "profile.json"), "{}");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "added after install");
        // Overwriting a package file makes its hash differ from the manifest, so a default
        // uninstall must treat it as changed and keep it.
        File.WriteAllText(Path.Combine(folder, "Icons", "BRINOREX-MAX-Neon.ico"), "changed after install");
    }

    /// <summary>
    /// UninstallWindow takes its folder from AppContext.BaseDirectory, so it runs here in an
    /// AppDomain whose base is the install folder, as the installed uninstaller does.
    /// </summary>
    public sealed class Runner : MarshalByRefObject
    {
        public string[] Run(bool removeData, bool removeOther, string[] answers)
        {
            using var window = new UninstallWindow();
            window.Show();
            // The first checkbox removes data and the second removes other files, going by their
            // order in the window.
            var boxes = All(window).OfType<CheckBox>().ToList();
            boxes[0].Checked = removeData;
            boxes[1].Checked = removeOther;
            // Answering opens a single message loop, so the texts come back in the order the boxes
            // appeared.
            var shown = Answering(() => Find<Button>(window, button => button.Text == "Удалить BRINOREX MAX").PerformClick(), answers);
            Application.DoEvents();
            return shown.ToArray();
        }
    }

    private string[] Uninstall(bool removeData, bool removeOther, params string[] answers) =>
        InDomain(folder, (Runner runner) => runner.Run(removeData, removeOther, answers));

    /// <summary>
    /// The two shortcut locations RunSetup creates: the working folder it sets and the Desktop
    /// under HOME.
    /// </summary>
    private string[] Shortcuts => new[] { Path.Combine(startMenu, "BRINOREX MAX.lnk"), Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Desktop", "BRINOREX MAX.lnk") };
    private IEnumerable<string> PackageFiles => SetupWindowTests.PackageHashes().Keys.Select(name => Path.Combine(folder, name));

    [Fact]
    public void Default_choices_remove_the_unchanged_package_and_keep_data_changes_and_additions()
    {
        var shown = Uninstall(false, false, "Yes", "OK");

        Assert.Equal(2, shown.Length);
        // Fifteen unchanged package files are removed and the one changed icon is counted as kept.
        Assert.StartsWith("BRINOREX MAX — удаление завершено: Удалено файлов: 15. Сохранено или пропущено: 1.", shown[1]);
        // Of all package files, only the altered icon is still on disk.
        Assert.Equal(new[] { Path.Combine(folder, "Icons", "BRINOREX-MAX-Neon.ico") }, PackageFiles.Where(File.Exists));
        Assert.True(File.Exists(Path.Combine(folder, "data", "profile.json")));
        Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "Uninstall-BRINOREX-MAX.exe")));
        Assert.False(File.Exists(Path.Combine(folder, ".brinorex-max-install.json")));
        Assert.DoesNotContain(Shortcuts, File.Exists);
        Assert.Null(Registry.CurrentUser.OpenSubKey(SetupWindowTests.ProductKey));
        // With the registration gone, a new setup window opens in install mode again.
        using var setup = new SetupWindow();
        Assert.Contains(All(setup), control => control is Button && control.Text == "Установить BRINOREX MAX");
    }

    [Fact]
    public void Both_boxes_remove_data_and_additions_but_not_the_uninstaller_or_anything_outside()
    {
        // A file beside the product folder, inside the family folder, must survive even when
        // everything else is removed.
        File.WriteAllText(Path.Combine(baseFolder, "BRINOREX DIGITAL", "other.txt"), "beside");

        // Ticking both boxes adds a second confirmation, so three boxes appear: two Yes answers
        // and the completion message.
        var shown = Uninstall(true, true, "Yes", "Yes", "OK");

        Assert.Equal(3, shown.Length);
        // Only the uninstaller remains, so this choice also removes the changed icon, the data
        // folder and notes.txt.
        Assert.Equal(new[] { "Uninstall-BRINOREX-MAX.exe" }, Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(baseFolder, "BRINOREX DIGITAL", "other.txt")));
    }

    [Fact]
    public void Refusals_leave_files_in_place()
    {
        string manifestPath = Path.Combine(folder, ".brinorex-max-install.json");
        // Answering No to the first prompt ends the run after that single box.
        Assert.Single(Uninstall(false, false, "No"));
        Assert.All(PackageFiles, file => Assert.True(File.Exists(file)));

        File.Move(manifestPath, manifestPath + ".away");
        // With the manifest moved away, the uninstall stops after the confirmation; Skip(1) drops
        // that confirmation to leave only the error.
        Assert.Equal(new[] { "BRINOREX MAX: Удаление не завершено:\nОтсутствует манифест установки; автоматическое удаление отменено." }, Uninstall(false, false, "Yes", "OK").Skip(1));
        Assert.All(PackageFiles, file => Assert.True(File.Exists(file)));

        string outside = Path.Combine(baseFolder, "BRINOREX DIGITAL", "x"), profile = Path.Combine(folder, "data", "profile.json");
        File.WriteAllText(outside, "outside");
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath + ".away"))!;
        // Both added entries carry correct hashes, so only their locations, one outside the
        // install folder and one under data, can make the uninstaller keep them.
        manifest["Files"]!.AsArray().Add(new JsonObject { ["Path"] = @"..\x", ["Sha256"] = SetupWindowTests.Sha256(outside) });
        manifest["Files"]!.AsArray().Add(new JsonObject { ["Path"] = @"data\profile.json", ["Sha256"] = SetupWindowTests.Sha256(profile) });
        File.WriteAllText(manifestPath, manifest.ToJsonString());
        // Three are kept or skipped: the changed icon plus the two added entries, while the 15
        // real package files are still removed.
        Assert.StartsWith("BRINOREX MAX — удаление завершено: Удалено файлов: 15. Сохранено или пропущено: 3.", Uninstall(false, false, "Yes", "OK")[1]);
        Assert.True(File.Exists(outside));
        Assert.True(File.Exists(profile));
    }
}

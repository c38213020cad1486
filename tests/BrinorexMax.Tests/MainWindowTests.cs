/*
 * Tests the main window's automatic-check toggle and the rules UpdatePreferences applies to its
 * settings file. Each test starts with no settings file, then either writes that file directly or
 * goes through UpdatePreferences, and checks AutomaticChecksEnabled and ShouldRunAutomaticCheck.
 * Two tests open the real window, one through the program's own entry point and one directly, and
 * drive the toggle through the menu.
 */
using System.Text.Json;
using VelbeDor;
using Xunit;
using static BrinorexMax.Tests.Gui;

namespace BrinorexMax.Tests;

[Collection("app")]
public sealed class MainWindowTests
{
    /// <summary>
    /// The file UpdatePreferences is expected to read and write; WriteSettings puts hand-made JSON
    /// here to reach cases the public methods cannot produce.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRARELOR", "BRINOREX MAX", "updater-settings.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test begins with no stored preference or
    /// recorded check.
    /// </summary>
    public MainWindowTests() => File.Delete(SettingsFile);

    /// <summary>Opens the main window as Program does, with the message loop's synchronization context.</summary>
    internal static MainWindow Open()
    {
        // Set before the window exists so that awaits inside its event handlers resume on this
        // thread; DoEvents then lets Shown and its automatic check start.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var window = new MainWindow();
        window.Show();
        Application.DoEvents();
        return window;
    }

    /// <summary>
    /// Looks only one level down, at the items inside each top-level menu, which is where
    /// MainWindow puts both update items.
    /// </summary>
    internal static ToolStripMenuItem MenuItem(MainWindow window, string text) =>
        Find<MenuStrip>(window).Items.OfType<ToolStripMenuItem>().SelectMany(menu => menu.DropDownItems.OfType<ToolStripMenuItem>()).First(item => item.Text == text);

    private static void WriteSettings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, json);
    }

    [Fact]
    public void Window_opens_with_the_toggle_showing_the_stored_preference()
    {
        // Stored before the program starts because MainWindow reads the preference only in its
        // constructor.
        UpdatePreferences.SetAutomaticChecksEnabled(false);
        RunProgram(typeof(MainWindow).Assembly, new string[0], window =>
        {
            Assert.Equal("BRINOREX MAX", window.Text);
            Assert.False(MenuItem((MainWindow)window, "Проверять обновления автоматически").Checked);
        });
    }

    [Fact]
    public void Toggle_stores_the_choice_and_re_enabling_makes_the_next_check_due_at_once()
    {
        // A just-recorded check makes the automatic check not due, so the final
        // ShouldRunAutomaticCheck returning true can come only from re-enabling the toggle.
        UpdatePreferences.RecordVerifiedAutomaticCheck();
        using var window = Open();
        var toggle = MenuItem(window, "Проверять обновления автоматически");
        Assert.True(toggle.Checked);

        toggle.PerformClick();
        Assert.False(toggle.Checked);
        Assert.False(UpdatePreferences.AutomaticChecksEnabled);
        // While disabled, no automatic check is due, whatever was recorded.
        Assert.False(UpdatePreferences.ShouldRunAutomaticCheck());

        toggle.PerformClick();
        Assert.True(UpdatePreferences.AutomaticChecksEnabled);
        Assert.True(UpdatePreferences.ShouldRunAutomaticCheck());
    }

    [Fact]
    public void Automatic_check_is_due_again_24_hours_after_the_recorded_one_and_not_before()
    {
        // 23 hours after the recorded check is still inside the 24-hour wait; one second past 24
        // hours, it is due.
        WriteSettings(JsonSerializer.Serialize(new UpdatePreferences.State { LastVerifiedAutomaticCheckUtc = DateTimeOffset.UtcNow.AddHours(-23) }));
        Assert.False(UpdatePreferences.ShouldRunAutomaticCheck());
        WriteSettings(JsonSerializer.Serialize(new UpdatePreferences.State { LastVerifiedAutomaticCheckUtc = DateTimeOffset.UtcNow.AddHours(-24).AddSeconds(-1) }));
        Assert.True(UpdatePreferences.ShouldRunAutomaticCheck());
    }

    [Fact]
    public void Missing_oversized_or_malformed_settings_read_as_enabled_and_never_checked()
    {
        string disabled = JsonSerializer.Serialize(new UpdatePreferences.State { AutomaticChecksEnabled = false, LastVerifiedAutomaticCheckUtc = DateTimeOffset.UtcNow });
        // The padded case is still valid JSON, since trailing spaces parse fine, so it can only be
        // rejected for its length of over 4097 characters; the third case breaks off inside the
        // literal false.
        foreach (var settings in new[] { null, disabled + new string(' ', 4097), "{\"AutomaticChecksEnabled\": fals" })
        {
            if (settings == null) File.Delete(SettingsFile);
            else WriteSettings(settings);
            Assert.True(UpdatePreferences.AutomaticChecksEnabled);
            Assert.True(UpdatePreferences.ShouldRunAutomaticCheck());
        }
        // The same disabled JSON without padding does read as disabled, which shows the size alone
        // caused the reset in the loop.
        WriteSettings(disabled);
        Assert.False(UpdatePreferences.AutomaticChecksEnabled);
    }
}

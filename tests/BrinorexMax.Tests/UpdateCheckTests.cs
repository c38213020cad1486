/*
 * Exercises the app's update check end to end against the update server that the shared fixture
 * runs for the "app" collection. Each test starts with nothing published and the automatic check
 * recorded as verified. It then opens the main window and may publish a setup first. It starts a
 * check from the menu or through UpdateService directly and pumps messages until the status label
 * or the task settles. Assertions cover the texts Answering returns, the status text, the download
 * folder and whether the automatic check is still due.
 */
using VelbeDor;
using Xunit;
using static BrinorexMax.Tests.Gui;

namespace BrinorexMax.Tests;

/// <summary>
/// Joining the "app" collection shares one server fixture, and xUnit runs the tests of one
/// collection one after another, so they never change the published channel at the same time.
/// </summary>
[Collection("app")]
public sealed class UpdateCheckTests
{
    /// <summary>
    /// The refusal test expects this folder to be absent or empty after the check.
    /// </summary>
    private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORTHWIND LABS", "Updates", "BRINOREX MAX");
    private readonly UpdateServerFixture server;

    public UpdateCheckTests(UpdateServerFixture server)
    {
        this.server = server;
        // Deleting the published directories makes the server answer HTTP 404 unless a test
        // publishes again, which the first and last tests expect.
        server.Unpublish();
        // The window's own automatic check is not due, so only the check a test starts runs.
        UpdatePreferences.RecordVerifiedAutomaticCheck();
    }

    /// <summary>
    /// Clicks the menu item, pumps until the status label shows finalStatus, and passes the answers
    /// for the dialogs in order; it returns the texts that Answering collects.
    /// </summary>
    private static List<string> CheckFromMenu(MainWindow window, string finalStatus, params string[] answers)
    {
        var status = Find<StatusStrip>(window).Items[0];
        return Answering(() =>
        {
            MainWindowTests.MenuItem(window, "Проверить обновления").PerformClick();
            PumpUntil(() => status.Text == finalStatus);
        }, answers);
    }

    [Fact]
    public void Manual_check_with_nothing_published_says_the_server_is_not_set_up()
    {
        using var window = MainWindowTests.Open();
        var shown = CheckFromMenu(window, "Сервер обновлений пока не настроен", "ОК");
        Assert.Equal(new[] { "BRINOREX MAX — обновления: Сервер BRINOREX пока не опубликовал канал обновлений (HTTP 404)." }, shown);
    }

    [Fact]
    public void Manual_check_refuses_a_release_not_signed_by_the_vendor_and_downloads_nothing()
    {
        // The assembly of WelviNor.SetupWindow is published as the setup, and the assertion
        // expects it to fail the signature check.
        server.Publish(typeof(WelviNor.SetupWindow).Assembly.Location);
        using var window = MainWindowTests.Open();
        var shown = CheckFromMenu(window, "Проверка обновления не завершена", "ОК");
        Assert.Single(shown);
        Assert.EndsWith("Ничего не установлено.\n\nЦифровая подпись обновления неверна.", shown[0]);
        Assert.False(Directory.Exists(Downloads) && Directory.EnumerateFileSystemEntries(Downloads).Any());
    }

    [Fact]
    public void Automatic_check_against_a_refused_release_shows_nothing_and_stays_due()
    {
        server.Publish(typeof(WelviNor.SetupWindow).Assembly.Location);
        UpdatePreferences.SetAutomaticChecksEnabled(true);
        using var window = MainWindowTests.Open();
        var status = (ToolStripStatusLabel)Find<StatusStrip>(window).Items[0];
        var shown = Answering(() =>
        {
            // Started directly with automatic: true, and pumped until its task completes, because
            // no status text marks the end.
            var check = UpdateService.CheckAsync(window, status, automatic: true);
            PumpUntil(() => check.IsCompleted);
        });
        Assert.Empty(shown);
        Assert.Equal("", status.Text);
        Assert.True(UpdatePreferences.ShouldRunAutomaticCheck());
    }

    [Fact]
    public void Second_check_while_one_runs_only_says_so()
    {
        using var window = MainWindowTests.Open();
        var status = Find<StatusStrip>(window).Items[0];
        var checkNow = MainWindowTests.MenuItem(window, "Проверить обновления");
        var shown = Answering(() =>
        {
            checkNow.PerformClick();
            // The second click comes before the first check has finished, so the label must
            // already show the running message and only one dialog may appear.
            checkNow.PerformClick();
            Assert.Equal("Проверка обновлений уже выполняется", status.Text);
            PumpUntil(() => status.Text == "Сервер обновлений пока не настроен");
        }, "ОК");
        Assert.Single(shown);
    }
}

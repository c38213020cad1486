/*
 * Builds the app's single window: a menu with an update command and a persisted automatic-check
 * toggle, and a status bar whose one label is handed to UpdateService on every check. Both the
 * menu command and the first display of the window call UpdateService.CheckAsync with the same
 * status label, so whatever that service writes to the label is what the user sees. The toggle's
 * state is read from UpdatePreferences once, at construction, and written back on each click.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelbeDor;

/// <summary>
/// The app's window: its menu runs the update checks, and its status bar is where UpdateService
/// reports them. The automatic check runs once the window is first shown.
/// </summary>
internal sealed class MainWindow : Form
{
    private static readonly Color Background = ColorTranslator.FromHtml("#0F1115");
    private static readonly Color PanelColor = ColorTranslator.FromHtml("#151922");
    private static readonly Color TextColor = ColorTranslator.FromHtml("#E7ECF3");
    private readonly ToolStripStatusLabel status = new();
    private readonly ToolStripMenuItem automaticChecks = new("Проверять обновления автоматически");

    internal MainWindow()
    {
        Text = "BRINOREX MAX";
        Width = 900; Height = 600; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = Background; ForeColor = TextColor;
        // ExtractAssociatedIcon can throw or return null, so both cases fall back to the generic
        // application icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        catch { Icon = SystemIcons.Application; }
        // ApplyDarkCaption needs a real window handle, so it runs from HandleCreated rather than
        // in the constructor, and runs again if the handle is ever recreated.
        HandleCreated += (_, _) => BrinorexDialogs.ApplyDarkCaption(Handle);
        var checkNow = new ToolStripMenuItem("Проверить обновления");
        checkNow.Click += async (_, _) => await UpdateService.CheckAsync(this, status);
        automaticChecks.Checked = UpdatePreferences.AutomaticChecksEnabled;
        // Checked is not flipped automatically on click here, so the handler flips it itself and
        // then stores the new value; MainWindowTests rely on a click both changing the tick and
        // persisting it.
        automaticChecks.Click += (_, _) =>
        {
            automaticChecks.Checked = !automaticChecks.Checked;
            UpdatePreferences.SetAutomaticChecksEnabled(automaticChecks.Checked);
        };
        var menu = new MenuStrip { BackColor = PanelColor, ForeColor = TextColor };
        menu.Items.Add(new ToolStripMenuItem("Обновления", null, checkNow, automaticChecks));
        var statusBar = new StatusStrip { BackColor = PanelColor, ForeColor = TextColor };
        statusBar.Items.Add(status);
        Controls.Add(statusBar);
        Controls.Add(menu);
        MainMenuStrip = menu;
        // Shown fires after the window is first displayed, so the automatic check never runs
        // before the window exists; automatic: true lets UpdateService tell this call from the
        // menu command.
        Shown += async (_, _) => await UpdateService.CheckAsync(this, status, automatic: true);
    }
}

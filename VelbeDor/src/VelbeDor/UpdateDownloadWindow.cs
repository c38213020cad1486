/*
 * Shows a dark, fixed-size dialog that tracks one update download. The caller passes in the token
 * source it downloads with and the expected size, then calls Report with cumulative byte counts,
 * SetVerifying once the bytes are in, and Finish to close. Until Finish runs, the Cancel button
 * and any attempt to close the window cancel the token and leave the window open. The finished
 * flag and the token's state decide which updates still reach the labels and bar.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace VelbeDor;

internal sealed class UpdateDownloadWindow : Form
{
    private static readonly Color Background = ColorTranslator.FromHtml("#0F1115");
    private static readonly Color PanelColor = ColorTranslator.FromHtml("#151922");
    private static readonly Color TextColor = ColorTranslator.FromHtml("#E7ECF3");
    private static readonly Color MutedColor = ColorTranslator.FromHtml("#9AA4B2");
    private static readonly Color Accent = ColorTranslator.FromHtml("#4F7FFF");
    /// <summary>
    /// Owned by the caller; the window only reads its state and calls Cancel on it.
    /// </summary>
    private readonly CancellationTokenSource cancellation;
    private readonly long expectedBytes;
    /// <summary>
    /// Started when the window is constructed, so the speed shown includes connection time before
    /// the first byte.
    /// </summary>
    private readonly Stopwatch watch = Stopwatch.StartNew();
    private readonly ProgressBar bar;
    private readonly Label progressLabel;
    private readonly Label speedLabel;
    private readonly Button cancelButton;
    /// <summary>
    /// Set only by Finish; while false, closing the window is turned into a cancellation request.
    /// </summary>
    private bool finished;

    internal UpdateDownloadWindow(CancellationTokenSource cancellation, long expectedBytes)
    {
        this.cancellation = cancellation;
        this.expectedBytes = expectedBytes;
        Text = "BRINOREX MAX — загрузка обновления";
        Width = 535; Height = 253; MinimumSize = new Size(535, 253);
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = Background; ForeColor = TextColor;
        // Falls back to the generic application icon when extraction returns null or throws.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        catch { Icon = SystemIcons.Application; }
        HandleCreated += (_, _) => BrinorexDialogs.ApplyDarkCaption(Handle);
        var layoutPanel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 14), ColumnCount = 1, RowCount = 5, BackColor = Background };
        layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layoutPanel.Controls.Add(new Label { Text = "Загрузка обновления BRINOREX MAX", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = TextColor }, 0, 0);
        progressLabel = new Label { Dock = DockStyle.Fill, ForeColor = TextColor, Text = "Подключение к серверу…" };
        // A 0–1000 range lets the bar move in tenths of a percent rather than whole percents.
        bar = new ProgressBar { Minimum = 0, Maximum = 1000, Value = 0, Dock = DockStyle.Fill };
        speedLabel = new Label { Dock = DockStyle.Fill, ForeColor = MutedColor, Text = "Подготовка защищённой загрузки" };
        layoutPanel.Controls.Add(progressLabel, 0, 1); layoutPanel.Controls.Add(bar, 0, 2); layoutPanel.Controls.Add(speedLabel, 0, 3);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Background };
        cancelButton = new Button { Text = "Отменить", Width = 130, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = TextColor };
        cancelButton.FlatAppearance.BorderColor = Accent;
        cancelButton.Click += (_, _) => RequestCancellation();
        actions.Controls.Add(cancelButton); layoutPanel.Controls.Add(actions, 0, 4);
        Controls.Add(layoutPanel);
        // Keeps the window open and cancels the download instead, so the caller still decides when
        // to close it through Finish.
        FormClosing += (_, e) => { if (!finished) { e.Cancel = true; RequestCancellation(); } };
    }

    private void RequestCancellation()
    {
        // Makes repeated clicks or close attempts cancel only once, and ignores them after Finish.
        if (finished || cancellation.IsCancellationRequested) return;
        cancelButton.Enabled = false;
        progressLabel.Text = "Отмена загрузки…";
        cancellation.Cancel();
    }

    internal void Report(long downloadedBytes)
    {
        // After cancellation, late progress calls no longer overwrite the "cancelling" text.
        if (IsDisposed || finished || cancellation.IsCancellationRequested) return;
        // Clamps the count into 0…expectedBytes. For example, with 10485760 expected and 2621440
        // downloaded, percent is 25, the bar is 250 and the label reads 2.5 of 10.0 MiB, 25%.
        var safeDownloaded = Math.Min(Math.Max(0, downloadedBytes), expectedBytes);
        var percent = 100.0 * safeDownloaded / expectedBytes;
        bar.Value = Math.Clamp((int)(1000.0 * safeDownloaded / expectedBytes), 0, 1000);
        progressLabel.Text = $"{safeDownloaded / 1048576.0:F1} из {expectedBytes / 1048576.0:F1} МиБ — {percent:F0}%";
        // The 0.1-second floor keeps the speed from spiking in the first moments.
        var elapsed = Math.Max(watch.Elapsed.TotalSeconds, 0.1);
        speedLabel.Text = $"Скорость: {safeDownloaded / 1048576.0 / elapsed:F1} МиБ/с";
    }
    /// <summary>
    /// Disables Cancel for the check phase; a close attempt still goes through RequestCancellation
    /// until Finish is called.
    /// </summary>
    internal void SetVerifying()
    {
        if (IsDisposed || finished) return;
        bar.Value = bar.Maximum;
        progressLabel.Text = "Загрузка завершена. Проверка SHA-256…";
        speedLabel.Text = "Пакет будет предложен для установки только после проверки";
        cancelButton.Enabled = false;
    }
    /// <summary>
    /// Sets finished before Close so the FormClosing handler lets this close go through.
    /// </summary>
    internal void Finish() { if (!IsDisposed) { finished = true; Close(); } }
}

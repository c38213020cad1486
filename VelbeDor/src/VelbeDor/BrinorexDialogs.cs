/*
 * Builds and shows modal, dark-themed message boxes in place of the system MessageBox. Info and
 * Confirm both go through Show, which normalizes line endings and sizes the window from the
 * measured text. Show then lays out a header, a scrollable read-only body and a button row, and
 * returns the DialogResult of the button pressed. The shared color fields style the controls, and
 * NewButton makes the buttons. ApplyDarkCaption is hooked to handle creation so the title bar is
 * darkened once a window handle exists. Links in the body open a browser only for https URLs on
 * two fixed hosts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelbeDor;

/// <summary>
/// Окна сообщений в фирменном стиле BRINOREX MAX: без системного
/// ванильного MessageBox.
/// </summary>
internal static class BrinorexDialogs
{
  // Применяем системную «тёмную» шапку окна сообщения через DWM.
  [DllImport("dwmapi.dll", ExactSpelling = true)]
  private static extern int DwmSetWindowAttribute(
    nint hwnd, int attribute, ref int value, int size);

  private static readonly Color Base = ColorTranslator.FromHtml("#0F1115");
  private static readonly Color Surface = ColorTranslator.FromHtml("#151922");
  private static readonly Color Card = ColorTranslator.FromHtml("#1C2230");
  private static readonly Color Border = ColorTranslator.FromHtml("#252C3A");
  private static readonly Color Primary = ColorTranslator.FromHtml("#4F7FFF");
  private static readonly Color Gold = ColorTranslator.FromHtml("#D4AF37");
  private static readonly Color TextColor = ColorTranslator.FromHtml("#E7ECF3");
  private static readonly Color Muted = ColorTranslator.FromHtml("#9AA4B2");

  /// <summary>
  /// No captions are passed, so Show builds a single OK button and returns OK, or Cancel if the
  /// window is closed from its caption.
  /// </summary>
  internal static DialogResult Info(
    IWin32Window? owner,
    string message,
    string title = "BRINOREX MAX",
    bool warning = false) =>
    Show(owner, message, title, null, null, warning);

  /// <summary>
  /// Returns Yes for the accent button and No for the other one.
  /// </summary>
  internal static DialogResult Confirm(
    IWin32Window? owner,
    string message,
    string title,
    string acceptCaption = "Да",
    string cancelCaption = "Нет",
    bool warning = false) =>
    Show(owner, message, title, acceptCaption, cancelCaption, warning);

  private static DialogResult Show(
    IWin32Window? owner,
    string message,
    string title,
    string? acceptCaption,
    string? cancelCaption,
    bool warning)
  {
    // Info passes null captions, so a non-null accept caption is what selects the two-button
    // layout.
    bool confirm = acceptCaption is not null;
    // The order matters: replacing a lone '\r' first would turn each "\r\n" into two breaks and
    // double the blank lines.
    string bodyPresentation = message
      .Replace("\r\n", "\n")
      .Replace('\r', '\n')
      .Replace("\n", Environment.NewLine);

    using Font bodyFont = new("Segoe UI", 10F);
    // StringSplitOptions.None keeps empty lines, so blank lines still count toward the height
    // estimate.
    string[] lines = bodyPresentation.Split(
      new[] { Environment.NewLine },
      StringSplitOptions.None);
    // Only the height is used; the text is wrapped at a 518-pixel width.
    int measuredHeight = TextRenderer.MeasureText(
      bodyPresentation,
      bodyFont,
      new Size(518, 0),
      TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
    // The larger of the wrapped height and 21 px per line is used. For example, one short line
    // measured at 19 px gives max(19, 21) = 21, then 198 + 21 = 219, which is raised to the 260
    // minimum. Long texts stop at 535 and scroll in the body instead.
    int windowHeight = Math.Clamp(
      198 + Math.Max(measuredHeight, lines.Length * 21),
      260,
      535);

    using Form window = new()
    {
      Text = title,
      Size = new Size(625, windowHeight),
      MinimumSize = new Size(520, 255),
      FormBorderStyle = FormBorderStyle.FixedDialog,
      StartPosition = FormStartPosition.CenterParent,
      AutoScaleMode = AutoScaleMode.Dpi,
      MinimizeBox = false,
      MaximizeBox = false,
      ShowInTaskbar = false,
      BackColor = Base,
      ForeColor = TextColor,
      Font = new Font("Segoe UI", 10F)
    };
    // Иконка исполняемого файла; при ошибке — системная иконка приложения.
    try
    {
      // ExtractAssociatedIcon can return null, so the system icon is also used in that case.
      window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
        ?? SystemIcons.Application;
    }
    catch
    {
      window.Icon = SystemIcons.Application;
    }
    // The handle exists only once the form is being shown, so the caption is styled here rather
    // than right after construction.
    window.HandleCreated += (_, _) => ApplyDarkCaption(window.Handle);

    TableLayoutPanel root = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 3,
      BackColor = Base,
      Padding = new Padding(18, 15, 18, 12)
    };
    root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
    // Header and button rows have fixed heights; the percent row in between gives all remaining
    // height to the body.
    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 53F));
    root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 67F));

    TableLayoutPanel header = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 2,
      RowCount = 1
    };
    // A fixed 48-pixel column holds the badge, and the title takes the rest.
    header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
    header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

    Label badge = new()
    {
      Text = "E",
      Font = new Font("Georgia", 22F, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter,
      BackColor = Surface,
      ForeColor = Gold,
      Dock = DockStyle.Fill,
      Margin = new Padding(0, 0, 8, 6)
    };
    header.Controls.Add(badge, 0, 0);

    Label headerText = new()
    {
      Text = title,
      Dock = DockStyle.Fill,
      ForeColor = warning ? Gold : TextColor,
      Font = new Font("Segoe UI", 12F, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleLeft,
      AutoEllipsis = true
    };
    header.Controls.Add(headerText, 1, 0);
    root.Controls.Add(header, 0, 0);

    // Being read-only with shortcuts enabled lets the user select and copy the text. DetectUrls is
    // what makes LinkClicked fire.
    RichTextBox body = new()
    {
      ReadOnly = true,
      DetectUrls = true,
      HideSelection = false,
      BorderStyle = BorderStyle.None,
      ScrollBars = RichTextBoxScrollBars.Vertical,
      WordWrap = true,
      TabStop = false,
      ShortcutsEnabled = true,
      Text = bodyPresentation,
      BackColor = Surface,
      ForeColor = TextColor,
      Font = new Font("Segoe UI", 10F),
      Dock = DockStyle.Fill,
      Margin = new Padding(0, 6, 0, 6)
    };
    // Links that fail to parse, use another scheme or point to another host are ignored without
    // any message.
    body.LinkClicked += (_, args) =>
    {
      // Ссылки кликабельны, но строго в доверенный домен —
      // никаких произвольных URL из текстов ошибок.
      if (Uri.TryCreate(
            args.LinkText, UriKind.Absolute, out Uri? uri) &&
          uri.Scheme == Uri.UriSchemeHttps &&
          (uri.Host.Equals(
             "sample-vendor.example",
             StringComparison.OrdinalIgnoreCase) ||
           uri.Host.Equals(
             "shop.sample-vendor.example",
             StringComparison.OrdinalIgnoreCase)))
      {
        try
        {
          // With UseShellExecute set, the URL is handed to the shell, which opens the default
          // browser.
          Process.Start(
            new ProcessStartInfo(uri.AbsoluteUri)
            {
              UseShellExecute = true
            });
        }
        catch (Exception
                 ex) when (ex is System.ComponentModel.Win32Exception or
                              InvalidOperationException)
        {
          // Браузер по умолчанию мог быть отключён администратором —
          // ссылка в любом случае видна и доступна к копированию.
        }
      }
    };
    Panel bodyHost = new()
    {
      Dock = DockStyle.Fill,
      BackColor = Surface,
      Padding = new Padding(13, 12, 9, 9)
    };
    bodyHost.Controls.Add(body);
    root.Controls.Add(bodyHost, 0, 1);

    // With RightToLeft flow, the first control added sits at the far right.
    FlowLayoutPanel buttons = new()
    {
      Dock = DockStyle.Fill,
      FlowDirection = FlowDirection.RightToLeft,
      WrapContents = false,
      BackColor = Base,
      Padding = new Padding(0, 14, 0, 0)
    };
    if (confirm)
    {
      Button secondary = NewButton(cancelCaption!, false, DialogResult.No);
      Button primary = NewButton(acceptCaption!, true, DialogResult.Yes);
      // Secondary is added first, so it ends up rightmost and the accent button sits to its left.
      buttons.Controls.Add(secondary);
      buttons.Controls.Add(primary);
      // Enter and Esc both resolve to No, so Yes needs the accent button itself.
      window.AcceptButton = secondary;
      window.CancelButton = secondary;
    }
    else
    {
      Button ok = NewButton("ОК", true, DialogResult.OK);
      buttons.Controls.Add(ok);
      window.AcceptButton = ok;
      window.CancelButton = ok;
    }
    root.Controls.Add(buttons, 0, 2);

    window.Controls.Add(root);
    // A button's DialogResult closes the modal form with that value, which is returned to the
    // caller.
    return window.ShowDialog(owner);
  }

  /// <summary>
  /// Accent buttons get the Primary fill and border and a lighter hover color; the others get Card
  /// with the Border color.
  /// </summary>
  private static Button NewButton(
    string caption, bool accent, DialogResult value) => new()
    {
      Text = caption,
      Width = 136,
      Height = 39,
      FlatStyle = FlatStyle.Flat,
      BackColor = accent ? Primary : Card,
      ForeColor = TextColor,
      Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
      Margin = new Padding(8, 0, 0, 0),
      Cursor = Cursors.Hand,
      DialogResult = value,
      FlatAppearance =
      {
        BorderColor = accent ? Primary : Border,
        BorderSize = 1,
        MouseOverBackColor = accent
          ? ColorTranslator.FromHtml("#678FFF")
          : Surface
      }
    };

  internal static void ApplyDarkCaption(nint handle)
  {
    // Returning early here skips the native call on systems older than Windows 10.
    if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0))
    {
      return;
    }
    try
    {
      int immersive = 1;
      // A non-zero return is a failed HRESULT, which triggers the retry with the older attribute;
      // a 4-byte int is passed as the value.
      if (DwmSetWindowAttribute(handle, 20, ref immersive, 4) != 0)
      {
        // Старые билды Windows 10 понимают только значение 19.
        DwmSetWindowAttribute(handle, 19, ref immersive, 4);
      }
    }
    catch (DllNotFoundException)
    {
      // dwmapi недоступна — окно просто остаётся с обычной шапкой.
    }
    catch (EntryPointNotFoundException)
    {
      // Древние билды dwmapi без API атрибутов — игнорируем.
    }
  }
}

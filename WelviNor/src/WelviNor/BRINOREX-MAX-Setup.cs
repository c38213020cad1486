/*
 * A Windows Forms uninstaller removes an installed copy of the program from the folder it runs
 * from, and lets the user choose whether profile data and other changed files go too.
 * UninstallWindow builds the dialog and styles it through BrinorexTheme, and its remove button
 * runs Uninstall. Uninstall reads a JSON install manifest and deletes listed files whose SHA-256
 * still matches. On request it also clears the data folder and other leftovers through the
 * recursive RemoveEntryNoLinks, then removes matching shortcuts, the per-user uninstall registry
 * key and finally the manifest. Every deletion is checked against a root prefix, and reparse
 * points are kept rather than followed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelviNor;

/// <summary>
/// Shared colour palette plus two helpers: Apply recolours a control tree, and DarkTitleBar sets a
/// DWM window attribute once the form's native handle exists.
/// </summary>
internal static class BrinorexTheme
{
    internal static readonly Color Background = ColorTranslator.FromHtml("#0F1115");
    internal static readonly Color Card = ColorTranslator.FromHtml("#151922");
    internal static readonly Color Selected = ColorTranslator.FromHtml("#26334B");
    internal static readonly Color Text = ColorTranslator.FromHtml("#E7ECF3");
    internal static readonly Color Muted = ColorTranslator.FromHtml("#9AA4B2");
    internal static readonly Color Accent = ColorTranslator.FromHtml("#46CDE6");

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Styles the children of control but not control itself, so callers set the top container's
    /// BackColor themselves. A child is styled before it is recursed into, so its own children copy
    /// an already themed background.
    /// </summary>
    internal static void Apply(Control control)
    {
        foreach (Control child in control.Controls)
        {
            if (child is TextBox textBox)
            {
                textBox.BackColor = Card;
                textBox.ForeColor = Text;
                textBox.BorderStyle = BorderStyle.FixedSingle;
            }
            else if (child is Button button)
            {
                button.UseVisualStyleBackColor = false;
                button.BackColor = Selected;
                button.ForeColor = Text;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Accent;
            }
            else if (child is LinkLabel link)
            {
                // Parent is the control being walked, whose colour was themed either by the caller
                // or earlier in the recursion; the Background fallback only applies when Parent is
                // null.
                link.BackColor = child.Parent?.BackColor ?? Background;
                link.ForeColor = Accent;
                link.LinkColor = Accent;
            }
            else if (child is not PictureBox)
            {
                // A panel keeps an explicit colour and only replaces the default or transparent
                // one. That is how the unstyled actions FlowLayoutPanel picks up the layout's
                // background.
                if (child is TableLayoutPanel or FlowLayoutPanel)
                {
                    if (child.BackColor == SystemColors.Control || child.BackColor == Color.Transparent)
                    {
                        child.BackColor = control.BackColor;
                    }
                    child.ForeColor = Text;
                }
                else if (child is Label label)
                {
                    // Only the default ControlText colour is replaced, so labels given Muted or
                    // the amber warning colour keep it.
                    if (label.ForeColor == SystemColors.ControlText)
                    {
                        label.ForeColor = Text;
                    }
                    label.BackColor = child.Parent?.BackColor ?? Background;
                }
                else if (child is CheckBox or RadioButton)
                {
                    child.BackColor = child.Parent?.BackColor ?? Background;
                    child.ForeColor = Text;
                }
            }

            // Recursion also enters PictureBoxes and styled buttons, since only the restyling is
            // skipped for them.
            Apply(child);
        }
    }

    internal static void DarkTitleBar(Form form)
    {
        // Running on HandleCreated means form.Handle already exists, and the attribute is applied
        // again if the handle is ever recreated.
        form.HandleCreated += (_, _) =>
        {
            // If dwmapi.dll or its entry point is missing, the exception is swallowed and the
            // title bar keeps its default look.
            try
            {
                int enabled = 1;
                DwmSetWindowAttribute(form.Handle, 20, ref enabled, sizeof(int));
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
        };
    }
}

internal sealed class UninstallWindow : Form
{
    private const string ProductKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BRINOREX-MAX-Desktop";
    /// <summary>
    /// The uninstaller's own directory, without a trailing slash. Every path the uninstall touches
    /// is resolved against it or checked to lie under it.
    /// </summary>
    private readonly string folder = AppContext.BaseDirectory.TrimEnd('\\', '/');
    /// <summary>
    /// Both options start unchecked, so by default profile data and changed files are kept.
    /// </summary>
    private readonly CheckBox removeProfile = new()
    {
        Text = "Удалить данные MAX: авторизацию, cookies, кэш и настройки (папка data)",
        Checked = false,
        AutoSize = true,
    };
    private readonly CheckBox removeOther = new()
    {
        Text = "Удалить также изменённые и добавленные файлы из папки BRINOREX MAX",
        Checked = false,
        AutoSize = true,
    };
    private readonly Button remove = new() { Text = "Удалить BRINOREX MAX", Width = 212, Height = 44 };
    private readonly Button cancel = new() { Text = "Отмена", Width = 128, Height = 44 };

    public UninstallWindow()
    {
        Text = "Удаление BRINOREX MAX — выбор данных";
        Width = 820;
        Height = 410;
        MinimumSize = new Size(785, 410);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        BackColor = BrinorexTheme.Background;
        ForeColor = BrinorexTheme.Text;
        // If icon extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Seven rows: six fixed-height rows for the texts and checkboxes, and a final percent row
        // that gives the buttons the remaining height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 18), ColumnCount = 1, RowCount = 7, BackColor = BrinorexTheme.Background };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (var rowStyle in new[]
        {
            new RowStyle(SizeType.Absolute, 44), new RowStyle(SizeType.Absolute, 52),
            new RowStyle(SizeType.Absolute, 43), new RowStyle(SizeType.Absolute, 43),
            new RowStyle(SizeType.Absolute, 48), new RowStyle(SizeType.Absolute, 46),
            new RowStyle(SizeType.Percent, 100),
        }) layout.RowStyles.Add(rowStyle);
        layout.Controls.Add(new Label { Text = "BRINOREX MAX — удаление", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16F, FontStyle.Bold) }, 0, 0);
        layout.Controls.Add(new Label { Text = "Файлы программы и её ярлыки будут удалены. Выбери, что делать с личными данными. По умолчанию сохраняем и профиль, и изменённые файлы.", Dock = DockStyle.Fill, ForeColor = BrinorexTheme.Muted }, 0, 1);
        layout.Controls.Add(removeProfile, 0, 2);
        layout.Controls.Add(removeOther, 0, 3);
        layout.Controls.Add(new Label { Text = "Внимание: выбранные для удаления данные восстановить будет нельзя. Другие программы в LUMEN SOFT не затрагиваются.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(238, 188, 111) }, 0, 4);
        layout.Controls.Add(new Label { Text = "Каталог: " + folder, Dock = DockStyle.Fill, ForeColor = BrinorexTheme.Muted, AutoEllipsis = true }, 0, 5);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true };
        actions.Controls.Add(remove);
        actions.Controls.Add(cancel);
        layout.Controls.Add(actions, 0, 6);
        Controls.Add(layout);
        // Called after every control is added, because Apply only visits controls already present
        // in the tree.
        BrinorexTheme.Apply(layout);
        BrinorexTheme.DarkTitleBar(this);

        cancel.Click += (_, _) => Close();
        remove.Click += (_, _) => Uninstall();
    }

    private static string HashFile(string path)
    {
        // Reads the whole file into memory. ToHexString returns uppercase hex, which is why the
        // manifest hash is compared case-insensitively.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    /// <summary>
    /// Deletes a file or directory tree, adding deleted files to removed and reparse points to
    /// kept. Emptied directories are deleted but not counted. A failing File.Delete or
    /// Directory.Delete propagates to Uninstall and stops it.
    /// </summary>
    private static void RemoveEntryNoLinks(string entry, string root, ref int removed, ref int kept)
    {
        string fullEntry = Path.GetFullPath(entry);
        // root ends with a separator, so the install folder itself and siblings with a longer name
        // both fail this check.
        if (!fullEntry.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Попытка удалить файл вне папки BRINOREX MAX: " + fullEntry);
        }
        FileAttributes attributes = File.GetAttributes(fullEntry);
        // A junction or symbolic link is counted and left in place without being entered, so
        // nothing outside the folder is reached through it.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            kept++;
            return;
        }
        if ((attributes & FileAttributes.Directory) == 0)
        {
            File.Delete(fullEntry);
            removed++;
            return;
        }
        foreach (string child in Directory.EnumerateFileSystemEntries(fullEntry))
        {
            RemoveEntryNoLinks(child, root, ref removed, ref kept);
        }
        // Rechecked after recursion. A directory that still holds a kept link stays. For example,
        // data holding a junction cache keeps both data and cache.
        if (!Directory.EnumerateFileSystemEntries(fullEntry).Any())
        {
            Directory.Delete(fullEntry);
        }
    }

    /// <summary>
    /// Walks from folder down each segment of target's relative path. For folder C:\A\BRINOREX MAX
    /// and target C:\A\BRINOREX MAX\bin\x.dll, it probes ...\bin and then ...\bin\x.dll, so the
    /// file itself is checked too. The folder itself is checked separately in Uninstall.
    /// </summary>
    private bool HasReparsePointInPath(string target)
    {
        string relative = Path.GetRelativePath(folder, target);
        string probe = folder;
        foreach (string part in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            probe = Path.Combine(probe, part);
            if ((File.Exists(probe) || Directory.Exists(probe)) && File.GetAttributes(probe).HasFlag(FileAttributes.ReparsePoint))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs the whole removal on the UI thread. Any exception aborts the remaining steps, but
    /// deletions already made stay done.
    /// </summary>
    private void Uninstall()
    {
        bool removeUserData = removeProfile.Checked;
        bool removeAllOther = removeOther.Checked;
        string selection = "Удалить BRINOREX MAX из папки:\n" + folder +
                           "\n\nДанные профиля (data): " + (removeUserData ? "УДАЛИТЬ" : "СОХРАНИТЬ") +
                           "\nПрочие изменённые/добавленные файлы: " + (removeAllOther ? "УДАЛИТЬ" : "СОХРАНИТЬ") +
                           "\n\nПродолжить?";
        // The No button is the default, so pressing Enter cancels.
        if (MessageBox.Show(this, selection, "Подтверждение удаления",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        // The second confirmation is only asked when at least one destructive option is checked.
        if ((removeUserData || removeAllOther) && MessageBox.Show(this,
                "ВНИМАНИЕ. Отмеченные данные будут удалены без возможности восстановления.\nУдаление затронет только каталог BRINOREX MAX.\n\nПодтвердить очистку?",
                "Безвозвратное удаление данных", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        // Disabled to block a second click while removal runs; the finally block turns it back on
        // whether or not removal succeeded.
        remove.Enabled = false;
        try
        {
            // Matched by process name only. Any running process with that name blocks the
            // uninstall.
            if (Process.GetProcessesByName("BRINOREX-MAX").Length > 0)
            {
                throw new InvalidOperationException("Сначала закрой BRINOREX MAX.");
            }

            // Without the manifest, nothing is deleted.
            string manifestPath = Path.Combine(folder, ".brinorex-max-install.json");
            if (!File.Exists(manifestPath))
            {
                throw new InvalidDataException("Отсутствует манифест установки; автоматическое удаление отменено.");
            }
            var manifest = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(manifestPath))
                ?? throw new InvalidDataException("Манифест установки повреждён.");
            // Exact, case-sensitive match on the product string.
            if (!string.Equals(manifest.Product, "BRINOREX MAX Desktop", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Некорректный идентификатор продукта в манифесте.");
            }
            if (File.GetAttributes(folder).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new InvalidDataException("Каталог установки — ссылка. Автоматическое удаление запрещено.");
            }
            // The trailing separator makes the prefix check exact: with a root of "C:\X\BRINOREX
            // MAX\", a sibling folder "C:\X\BRINOREX MAX2" does not pass StartsWith.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // TrimEndingDirectorySeparator ensures GetFileName returns the last folder name rather
            // than an empty string.
            string folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            // Only a folder named "BRINOREX MAX" or "BRINOREX-MAX" is accepted, which keeps a stray
            // copy of the uninstaller from clearing an unrelated directory.
            if (!string.Equals(folderName, "BRINOREX MAX", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(folderName, "BRINOREX-MAX", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Неожиданный каталог приложения. Удаление отменено.");
            }
            // Both counters accumulate across every phase below and feed the final summary.
            int removed = 0;
            int skipped = 0;
            foreach (InstalledFile file in manifest.Files)
            {
                // The manifest may use forward slashes; they are normalised before validation.
                string relative = file.Path.Replace('/', '\\');
                // Rejects rooted paths, any dot segment, anything under data, and any colon. For
                // example, "bin/../x.dll" and "data/prefs.json" are both counted as skipped, so
                // profile data is only removed through the checkbox.
                if (Path.IsPathRooted(relative) ||
                    relative.Split('\\').Any(part => part is "." or "..") ||
                    relative.StartsWith("data\\", StringComparison.OrdinalIgnoreCase) ||
                    relative.Contains(':'))
                {
                    skipped++;
                    continue;
                }
                string target = Path.GetFullPath(Path.Combine(folder, relative));
                // Entries that resolve outside root or no longer exist are ignored without being
                // counted.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(target))
                {
                    continue;
                }
                // A link anywhere on the path is counted as skipped rather than followed.
                if (HasReparsePointInPath(target))
                {
                    skipped++;
                }
                else if (string.Equals(HashFile(target), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A matching hash means the file is unchanged since install. A changed file is
                    // counted as skipped and kept unless removeAllOther clears it later.
                    File.Delete(target);
                    removed++;
                }
                else
                {
                    skipped++;
                }
            }

            if (removeUserData)
            {
                string thisDataFolder = Path.Combine(folder, "data");
                if (Directory.Exists(thisDataFolder))
                {
                    // The data tree goes through the same root and link guards, and kept links add
                    // to skipped.
                    RemoveEntryNoLinks(thisDataFolder, root, ref removed, ref skipped);
                }
            }

            if (removeAllOther)
            {
                // Runs after the manifest pass, so it only finds top-level leftovers. The
                // uninstaller executable and the manifest are excluded: the executable is still
                // running, and the manifest is deleted last.
                foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
                {
                    string name = Path.GetFileName(entry);
                    if (!name.Equals("data", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("Uninstall-BRINOREX-MAX.exe", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals(".brinorex-max-install.json", StringComparison.OrdinalIgnoreCase))
                    {
                        RemoveEntryNoLinks(entry, root, ref removed, ref skipped);
                    }
                }
            }

            // Shortcut targets are compared against this path, so only shortcuts pointing at this
            // install's executable are removed.
            string appFile = Path.Combine(folder, "BRINOREX-MAX.exe");
            foreach (string shortcut in manifest.Shortcuts)
            {
                // Manifest shortcut entries are absolute paths. Blank, missing or differently
                // named entries are skipped without counting.
                if (string.IsNullOrWhiteSpace(shortcut) || !File.Exists(shortcut) ||
                    !string.Equals(Path.GetFileName(shortcut), "BRINOREX MAX.lnk", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    // A new WScript.Shell COM object is created for each shortcut to read its
                    // target.
                    dynamic? shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
                    dynamic shortcutObject = shell!.CreateShortcut(shortcut);
                    // A shortcut whose target points elsewhere is left in place and not counted.
                    if (string.Equals(Path.GetFullPath((string)shortcutObject.TargetPath), Path.GetFullPath(appFile),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(shortcut);
                    }
                }
                catch
                {
                    // Any failure, including a COM error or an empty target that makes GetFullPath
                    // throw, counts the shortcut as skipped instead of aborting.
                    skipped++;
                }
            }

            using RegistryKey? registry = Registry.CurrentUser.OpenSubKey(ProductKey);
            // The per-user key is only deleted when its InstallLocation is this same folder, so
            // another install's entry survives. Passing false to DeleteSubKey means a missing key
            // does not throw.
            string? installLocation = registry?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(installLocation) && string.Equals(Path.GetFullPath(installLocation).TrimEnd('\\'),
                Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                Registry.CurrentUser.DeleteSubKey(ProductKey, false);
            }

            // Deleted only after every earlier step succeeded. If an exception occurs earlier, the
            // manifest remains for another attempt.
            File.Delete(manifestPath);
            string result = $"Удалено файлов: {removed}. Сохранено или пропущено: {skipped}.\n" +
                            (removeUserData ? "Данные профиля data: запрошена очистка.\n" : "Данные профиля data: сохранены.\n") +
                            (removeAllOther ? "Прочие файлы: запрошена очистка.\n" : "Изменённые и добавленные файлы: сохранены.\n") +
                            "Файл Uninstall-BRINOREX-MAX.exe останется, пока не будет закрыт.";
            MessageBox.Show(this, result, "BRINOREX MAX — удаление завершено", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Queued with BeginInvoke so the form closes after this handler and its finally block
            // finish.
            BeginInvoke(new Action(Close));
        }
        catch (Exception exception)
        {
            // Guard failures from above are reported here with their message; partial progress is
            // not rolled back.
            MessageBox.Show(this, "Удаление не завершено:\n" + exception.Message, "BRINOREX MAX", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            remove.Enabled = true;
        }
    }
}

/*
 * Builds a per-user installer form that picks a destination folder and one of the embedded
 * shortcut icons, then installs an embedded zip payload. The constructor looks for a prior install
 * through the current-user uninstall registry key and, if one is valid, prefills its folder.
 * ResolveInstallFolder maps every typed or browsed path onto the
 * FamilyFolderName\InstallFolderName layout. Install runs the whole sequence on the UI thread:
 * path and process checks, per-file extraction verified against the archive's SHA-256 table,
 * shortcuts, the install manifest, the uninstaller copy, and finally the registry entry that
 * FindExistingInstall reads on the next run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelviNor;

internal sealed class SetupWindow : Form
{
    private const string DefaultDestination = @"C:\BRINOREX DIGITAL\BRINOREX MAX";
    private const string ProductKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BRINOREX-MAX-Desktop";
    private const string SoftwareSite = "https://products.example/";
    private const string DeveloperSite = "https://developer.example/";
    private const string FamilyFolderName = "BRINOREX DIGITAL";
    private const string InstallFolderName = "BRINOREX MAX";
    /// <summary>
    /// The index order ties everything together: variant i drives radio button i, card column i and
    /// selectedVariant. The Resource string picks both the preview image and the .ico file used in
    /// Install. The newline in each Label splits it onto two lines inside its card.
    /// </summary>
    private static readonly (string Label, string Resource)[] IconVariants =
    {
        ("Classic\nЗолотая E и чат", "BrinorexMax.Icon.Classic"),
        ("Bubble\nКрупный чат", "BrinorexMax.Icon.Bubble"),
        ("Neon\nНеоновый стиль", "BrinorexMax.Icon.Neon"),
        ("Exchange\nОбмен файлами", "BrinorexMax.Icon.Exchange")
    };
    /// <summary>
    /// Set once in the constructor. It is null unless FindExistingInstall validated a prior folder.
    /// ResolveInstallFolder returns it unchanged when the user's path matches it.
    /// </summary>
    private readonly string? existingInstall;
    /// <summary>
    /// Index into IconVariants. It starts at 0 to match the first radio button, which is created
    /// checked.
    /// </summary>
    private int selectedVariant;
    private readonly TextBox destination = new() { Dock = DockStyle.Fill, Text = DefaultDestination };
    /// <summary>
    /// Filled one slot at a time inside the constructor loop, so earlier CheckedChanged handlers
    /// can see null slots; the handler checks for them.
    /// </summary>
    private readonly RadioButton[] variantButtons = new RadioButton[IconVariants.Length];
    private readonly CheckBox desktop = new() { Text = "Создать ярлык на рабочем столе", Checked = true, AutoSize = true };
    private readonly Label state = new() { Text = "Установка для текущего пользователя; нужны права записи в выбранную папку", AutoSize = true, ForeColor = BrinorexTheme.Muted };
    private readonly Button install = new() { Text = "Установить BRINOREX MAX", Width = 210, Height = 42 };
    private readonly Button browse = new() { Text = "Выбрать…", Width = 110, Height = 33 };

    public SetupWindow()
    {
        Text = "BRINOREX MAX — собственный установщик";
        Width = 850; Height = 555; MinimumSize = new Size(760, 530); StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10); BackColor = BrinorexTheme.Background; ForeColor = BrinorexTheme.Text;
        // If the icon cannot be extracted, the failure is ignored and the form keeps the default
        // window icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Looked up before the layout is built, because the button text, the status text and the
        // hint label at row 4 all depend on it.
        existingInstall = FindExistingInstall();
        if (existingInstall != null)
        {
            destination.Text = existingInstall;
            install.Text = "Обновить BRINOREX MAX";
            state.Text = "Обнаружена установка: обновление сохранит каталог и профиль data";
        }
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 17, 20, 14), ColumnCount = 1, RowCount = 9, BackColor = BrinorexTheme.Background };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The nine styles are added in the same order as the row indices 0..8 used by Controls.Add
        // below. Only the icons row is percent-sized, so it takes whatever height remains.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));      // title
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));      // warning
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));      // path label
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));      // path + browse
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 33));      // path hint
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));      // icons
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));      // desktop shortcut checkbox
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));      // install + status
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));      // links
        root.Controls.Add(new Label { Text = "BRINOREX MAX Desktop v0.4.11", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        root.Controls.Add(new Label { Text = "Данные авторизации в папке data не заменяются и не удаляются.", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(75, 85, 100) }, 0, 1);
        root.Controls.Add(new Label { Text = "Папка установки:", Dock = DockStyle.Fill }, 0, 2);

        var pathPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
        pathPanel.Controls.Add(destination, 0, 0); pathPanel.Controls.Add(browse, 1, 0);
        root.Controls.Add(pathPanel, 0, 3);
        root.Controls.Add(new Label { Text = existingInstall != null ? "Обнаружена действующая установка. При обновлении сохраняются прежний путь и data." : "Новая установка: выбери диск или базовую папку — добавится BRINOREX DIGITAL\\BRINOREX MAX.", Dock = DockStyle.Fill, ForeColor = BrinorexTheme.Muted, Font = new Font("Segoe UI", 9) }, 0, 4);
        var iconsArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = IconVariants.Length, RowCount = 2 };
        iconsArea.ColumnStyles.Clear();
        // Each variant column gets an equal percent share.
        for (int i = 0; i < IconVariants.Length; i++) iconsArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        iconsArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        iconsArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var iconTitle = new Label { Text = "Иконка ярлыка (выбери по изображению):", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        iconsArea.Controls.Add(iconTitle, 0, 0);
        iconsArea.SetColumnSpan(iconTitle, IconVariants.Length);
        for (int i = 0; i < IconVariants.Length; i++)
        {
            // A for-loop variable is shared by every closure made in the loop, so this copy gives
            // each handler its own index.
            int idx = i;
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = BrinorexTheme.Card, Margin = new Padding(5), Padding = new Padding(7) };
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 47));
            var picture = new PictureBox
            {
                Image = LoadPreviewIcon(IconVariants[i].Resource),
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                Margin = new Padding(4)
            };
            var choice = new RadioButton { Text = IconVariants[i].Label, CheckAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, AutoSize = false, Checked = i == 0, Font = new Font("Segoe UI", 9) };
            // Each radio button sits in a different card panel, and WinForms only auto-groups
            // radio buttons within one parent. This handler therefore unchecks the others itself.
            // Unchecking them fires their own handlers, which return early at the Checked test.
            choice.CheckedChanged += (_, _) =>
            {
                if (!choice.Checked) return;
                selectedVariant = idx;
                for (int other = 0; other < variantButtons.Length; other++)
                    if (other != idx && variantButtons[other] != null) variantButtons[other].Checked = false;
                UpdateIconCards(iconsArea);
            };
            // Clicks on the preview image or on the card margin select that card's radio button.
            picture.Click += (_, _) => choice.Checked = true;
            card.Click += (_, _) => choice.Checked = true;
            card.Controls.Add(picture, 0, 0); card.Controls.Add(choice, 0, 1);
            variantButtons[i] = choice;
            iconsArea.Controls.Add(card, i, 1);
        }
        root.Controls.Add(iconsArea, 0, 5);
        root.Controls.Add(desktop, 0, 6);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true };
        actions.Controls.Add(install);
        actions.Controls.Add(state);
        root.Controls.Add(actions, 0, 7);
        var links = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true };
        links.Controls.Add(new Label { Text = "Программы:", AutoSize = true, ForeColor = BrinorexTheme.Muted });
        AddSiteLink(links, "products.example", SoftwareSite);
        links.Controls.Add(new Label { Text = "    О разработчике:", AutoSize = true, ForeColor = BrinorexTheme.Muted });
        AddSiteLink(links, "developer.example", DeveloperSite);
        root.Controls.Add(links, 0, 8);
        Controls.Add(root);

        BrinorexTheme.Apply(root);
        BrinorexTheme.DarkTitleBar(this);

        browse.Click += (_, _) => Browse();
        install.Click += (_, _) => Install();
        // Leaving the box normalises the text into the layout. Invalid or relative input is left
        // as typed; Install resolves it again and reports the error then.
        destination.Leave += (_, _) =>
        {
            try { destination.Text = ResolveInstallFolder(destination.Text); }
            catch { }
        };
        UpdateIconCards(iconsArea);
    }

    /// <summary>
    /// Reads the embedded .ico and asks for its 128×128 image. It converts that to a Bitmap so the
    /// returned Image stays usable after the stream and Icon are disposed. A missing resource
    /// throws, which aborts form construction.
    /// </summary>
    private static Image LoadPreviewIcon(string resourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName) ?? throw new InvalidDataException("Не найдена иконка в установщике: " + resourceName);
        using var icon = new Icon(stream, new Size(128, 128));
        return icon.ToBitmap();
    }
    /// <summary>
    /// Cards were added at (i, 1), so the control at column i, row 1 is variant i's card. Only the
    /// selected one gets the Selected colour.
    /// </summary>
    private void UpdateIconCards(TableLayoutPanel area)
    {
        for (int i = 0; i < variantButtons.Length; i++)
        {
            var card = area.GetControlFromPosition(i, 1);
            if (card != null) card.BackColor = i == selectedVariant ? BrinorexTheme.Selected : BrinorexTheme.Card;
        }
    }

    /// <summary>
    /// The URL is opened through the shell's default handler. Any failure is shown in a message box
    /// instead of propagating out of the click event.
    /// </summary>
    private static void AddSiteLink(FlowLayoutPanel row, string label, string url)
    {
        var link = new LinkLabel { Text = label, AutoSize = true, LinkColor = BrinorexTheme.Accent, ActiveLinkColor = BrinorexTheme.Text, VisitedLinkColor = BrinorexTheme.Accent };
        link.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Не удалось открыть сайт: " + ex.Message); }
        };
        row.Controls.Add(link);
    }

    /// <summary>
    /// Accepts a prior install only if every check passes. The registry InstallLocation must be
    /// fully qualified, the executable and the install manifest must both exist there, and the
    /// manifest's Product must equal the expected name exactly. IO, access, argument and JSON
    /// errors all give null; other exceptions propagate.
    /// </summary>
    private static string? FindExistingInstall()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ProductKey);
            string? value = key?.GetValue("InstallLocation") as string;
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value)) return null;
            // Trailing separators are stripped, so "D:\X\" is stored as "D:\X", which matches the
            // comparisons in ResolveInstallFolder.
            string path = Path.GetFullPath(value).TrimEnd('\\', '/');
            string exe = Path.Combine(path, "BRINOREX-MAX.exe");
            string manifestPath = Path.Combine(path, ".brinorex-max-install.json");
            if (!File.Exists(exe) || !File.Exists(manifestPath)) return null;
            var installed = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(manifestPath));
            return string.Equals(installed?.Product, "BRINOREX MAX Desktop", StringComparison.Ordinal) ? path : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps any user path onto the fixed "BRINOREX DIGITAL\BRINOREX MAX" layout. For example, "D:\"
    /// becomes "D:\BRINOREX DIGITAL\BRINOREX MAX" and "D:\Apps" becomes "D:\Apps\BRINOREX
    /// DIGITAL\BRINOREX MAX". "D:\Apps\BRINOREX MAX" becomes "D:\Apps\BRINOREX DIGITAL\BRINOREX MAX".
    /// "D:\BRINOREX DIGITAL" gains only "\BRINOREX MAX". The method throws InvalidOperationException
    /// for empty or relative input.
    /// </summary>
    private string ResolveInstallFolder(string userPath)
    {
        if (string.IsNullOrWhiteSpace(userPath)) throw new InvalidOperationException("Укажи диск или каталог установки.");
        // Surrounding spaces and quotes are removed before environment variables expand, so a
        // pasted value such as "%LOCALAPPDATA%\Apps" in quotes becomes a real path.
        string input = Environment.ExpandEnvironmentVariables(userPath.Trim().Trim('"'));
        if (!Path.IsPathFullyQualified(input)) throw new InvalidOperationException("Нужен полный путь, например D:\\.");
        string fullPath = Path.GetFullPath(input);
        // A matching existing install is returned as it stands, even if it does not follow the
        // layout, so an update stays in its old folder.
        if (existingInstall != null && string.Equals(fullPath.TrimEnd('\\', '/'), existingInstall.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return existingInstall;

        string? root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root)) throw new InvalidOperationException("Не удалось определить диск установки.");
        // For "D:\" both sides trim to "D:", so it counts as a drive root; "D:\Apps" trims to
        // "D:\Apps" and does not.
        bool isDriveRoot = string.Equals(fullPath.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        if (isDriveRoot)
        {
            return Path.Combine(root, FamilyFolderName, InstallFolderName);
        }

        fullPath = fullPath.TrimEnd('\\', '/');
        string name = Path.GetFileName(fullPath);
        // A folder already named BRINOREX MAX is kept only when its parent is BRINOREX DIGITAL.
        // Otherwise the layout is rebuilt from the parent, so the product folder is not nested
        // twice.
        if (string.Equals(name, InstallFolderName, StringComparison.OrdinalIgnoreCase))
        {
            // Falls back to the drive root if the folder has no parent.
            string parent = Path.GetDirectoryName(fullPath) ?? root;
            if (string.Equals(Path.GetFileName(parent.TrimEnd('\\', '/')), FamilyFolderName, StringComparison.OrdinalIgnoreCase))
                return fullPath;
            // For "D:\Apps\" followed by InstallFolderName, work continues from "D:\Apps". Its
            // name is then checked against FamilyFolderName just as if the user had typed the
            // parent.
            fullPath = parent;
            name = Path.GetFileName(fullPath.TrimEnd('\\', '/'));
        }
        if (string.Equals(name, FamilyFolderName, StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(fullPath, InstallFolderName);
        }
        return Path.Combine(fullPath, FamilyFolderName, InstallFolderName);
    }

    private void Browse()
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Выбери диск или базовую папку; BRINOREX DIGITAL\\BRINOREX MAX добавится автоматически",
            ShowNewFolderButton = true
        };
        string? initialPath = destination.Text;
        // Walks up to the nearest folder that exists so the dialog can open there.
        // GetDirectoryName returns null above a root, which ends the loop.
        while (!string.IsNullOrWhiteSpace(initialPath) && !Directory.Exists(initialPath))
        {
            initialPath = Path.GetDirectoryName(initialPath);
        }
        if (!string.IsNullOrWhiteSpace(initialPath)) dialog.SelectedPath = initialPath;
        // The chosen folder is mapped into the layout before it is shown, so picking "D:\"
        // displays the full target path.
        if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = ResolveInstallFolder(dialog.SelectedPath);
    }
    /// <summary>
    /// Reads the whole file into memory and returns uppercase hex. Callers compare it
    /// case-insensitively against the archive's table.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private void Install()
    {
        // The finally block re-enables the button, including on early returns when the user
        // declines a dialog.
        install.Enabled = false;
        try
        {
            // Resolved again here because the Leave handler ignores errors, so the text may still
            // be raw input.
            string path = ResolveInstallFolder(destination.Text);
            destination.Text = path;
            string root = Path.GetPathRoot(path) ?? "";
            if (string.Equals(path.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Нельзя устанавливать в корень диска.");
            // A trailing separator is appended so that only paths inside the Windows folder match,
            // not siblings that share its name as a prefix.
            if (path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Нельзя устанавливать в папку Windows.");
            // A running copy would keep its executable locked and make the overwrite fail partway.
            if (Process.GetProcessesByName("BRINOREX-MAX").Length > 0)
                throw new InvalidOperationException("Сначала закрой BRINOREX MAX, затем повтори установку.");
            // Warns only when a registered location exists and differs from the target. The dialog
            // defaults to No, so pressing Enter cancels.
            using (RegistryKey? existing = Registry.CurrentUser.OpenSubKey(ProductKey))
            {
                var prior = existing?.GetValue("InstallLocation") as string;
                if (!string.IsNullOrWhiteSpace(prior) && !string.Equals(Path.GetFullPath(prior).TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    string warning =
                        $"Ранее BRINOREX MAX установлен здесь:\n{prior}\n\n" +
                        $"Новый путь:\n{path}\n\n" +
                        "Профиль и авторизация из старой папки НЕ переносятся. Старая папка не удаляется; ярлыки и регистрация установки будут указывать на новую. Продолжить отдельную установку?";
                    if (MessageBox.Show(this, warning, "Изменение каталога установки", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                }
            }
            string manifestPath = Path.Combine(path, ".brinorex-max-install.json");
            // A manifest already in the target folder means files will be replaced, so the user
            // must confirm the update.
            if (File.Exists(manifestPath) && MessageBox.Show(this, "Уже найдена установка BRINOREX MAX. Обновить её, сохранив данные?", "Обновление", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Refresh forces an immediate repaint, because the rest of the work blocks the UI
            // thread without pumping messages.
            state.Text = "Копирование файлов…"; state.Refresh();
            // Rethrown with a message that names the folder; the outer catch shows it.
            try { Directory.CreateDirectory(path); }
            catch (UnauthorizedAccessException) { throw new UnauthorizedAccessException("Нет прав на создание выбранного каталога: " + path + "\nВыбери доступный диск или папку. Структура BRINOREX DIGITAL\\BRINOREX MAX будет сохранена."); }
            using Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrinorexMax.Payload") ?? throw new InvalidDataException("Встроенный пакет приложения отсутствует.");
            using ZipArchive zip = new(payload, ZipArchiveMode.Read);
            // The table is keyed by each entry's FullName as stored in the zip, with forward
            // slashes, and holds hex SHA-256 values.
            var hashEntry = zip.GetEntry("PayloadHashes.json") ?? throw new InvalidDataException("В архиве отсутствует manifest SHA-256.");
            using var hashReader = new StreamReader(hashEntry.Open(), Encoding.UTF8);
            var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(hashReader.ReadToEnd()) ?? throw new InvalidDataException("Манифест SHA-256 повреждён.");
            var files = new List<InstalledFile>();
            // The prefix ends with a separator, as the later containment check requires.
            string rootPrefix = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                // Directory entries have an empty Name and are skipped, as is the hash table
                // itself.
                if (string.IsNullOrEmpty(entry.Name) || entry.FullName == "PayloadHashes.json") continue;
                string rel = entry.FullName.Replace('/', '\\');
                // Entries under data\ are rejected outright, so the package can never overwrite
                // the user's saved profile. Dot-prefixed names are rejected too, which keeps the
                // install manifest and the temporary ".brinorex-new" files out of reach of the
                // archive. Rooted paths, drive colons and "." or ".." segments would otherwise let
                // an entry point outside the install folder.
                if (rel.StartsWith(@"data\", StringComparison.OrdinalIgnoreCase) || rel.StartsWith('.') || Path.IsPathRooted(rel) || rel.Contains(':') || rel.Split('\\').Any(segment => segment == ".." || segment == "."))
                    throw new InvalidDataException("Небезопасный путь в архиве: " + rel);
                // Path.Combine with the checked relative path, then normalised so the prefix test
                // sees the real location.
                string outPath = Path.GetFullPath(Path.Combine(path, rel));
                // This is a second check after full-path normalisation. The prefix ends with a
                // separator, so a sibling folder such as "...\BRINOREX MAX2" does not count as
                // inside the root.
                if (!outPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Попытка записи вне каталога установки.");
                // Creates any subfolders the entry needs, such as Icons.
                Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                using Stream input = entry.Open();
                // Each file is written beside its target as a temp file, then hashed, then moved
                // over the target. A bad entry never replaces a good file. The finally block
                // removes the temp on failure; after a successful move it no longer exists. One
                // failing entry aborts the whole run, and entries written before it stay in place.
                string temp = outPath + ".brinorex-new";
                try
                {
                    { using FileStream output = File.Create(temp); input.CopyTo(output); }
                    // An entry that is absent from the table fails the same way as one whose hash
                    // differs.
                    if (!expected.TryGetValue(entry.FullName, out var expectedHash) || !string.Equals(Hash(temp), expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Нарушена целостность пакета: " + entry.FullName);
                    File.Move(temp, outPath, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                // Recorded paths use backslashes, and the hash is taken again from the final file.
                files.Add(new InstalledFile(rel, Hash(outPath)));
            }
            // Compares the number of files written with the number of hashes in the table.
            if (files.Count != expected.Count) throw new InvalidDataException("Состав пакета не совпадает с манифестом.");
            if (!File.Exists(Path.Combine(path, "BRINOREX-MAX.exe"))) throw new InvalidDataException("Отсутствует BRINOREX-MAX.exe.");
            // Matches on the Resource half of the tuple. Any variant not listed falls back to the
            // Classic file name.
            string ico = IconVariants[selectedVariant] switch
            {
                (_, "BrinorexMax.Icon.Bubble") => "BRINOREX-MAX-Bubble.ico",
                (_, "BrinorexMax.Icon.Neon") => "BRINOREX-MAX-Neon.ico",
                (_, "BrinorexMax.Icon.Exchange") => "BRINOREX-MAX-Exchange.ico",
                _ => "BRINOREX-MAX-Classic.ico"
            };
            string iconPath = Path.Combine(path, "Icons", ico);
            string target = Path.Combine(path, "BRINOREX-MAX.exe");
            var shortcuts = new List<string>();
            // The Start menu shortcut is always created; the desktop one only when the checkbox is
            // ticked.
            string startShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BRINOREX MAX.lnk");
            MakeShortcut(startShortcut, target, iconPath, path); shortcuts.Add(startShortcut);
            if (desktop.Checked)
            {
                string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRINOREX MAX.lnk");
                MakeShortcut(desktopShortcut, target, iconPath, path); shortcuts.Add(desktopShortcut);
            }
            // The manifest lists the shortcuts and every file with its hash. Its Product field is
            // what FindExistingInstall checks on the next run.
            var manifest = new InstallManifest("BRINOREX MAX Desktop", "0.4.11", shortcuts.ToArray(), files);
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            var uninstaller = Path.Combine(path, "Uninstall-BRINOREX-MAX.exe");
            // The running installer executable is copied into the folder as the uninstaller. The
            // registry entry below invokes it with --uninstall.
            File.Copy(Application.ExecutablePath, uninstaller, true);
            var oldUninstaller = Path.Combine(path, "Uninstall-BRINOREX-MAX.ps1");
            // Removes an older script-based uninstaller if the folder still has one.
            if (File.Exists(oldUninstaller)) File.Delete(oldUninstaller);
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(ProductKey);
            key?.SetValue("DisplayName", "BRINOREX MAX Desktop");
            key?.SetValue("DisplayVersion", "0.4.11");
            key?.SetValue("Publisher", FamilyFolderName);
            key?.SetValue("URLInfoAbout", SoftwareSite);
            key?.SetValue("HelpLink", DeveloperSite);
            key?.SetValue("InstallLocation", path);
            key?.SetValue("DisplayIcon", target + ",0");
            key?.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall");
            // DWORD values of 1 hide the Modify and Repair options in the Windows
            // installed-programs list.
            key?.SetValue("NoModify", 1, RegistryValueKind.DWord); key?.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            state.Text = "Установка завершена";
            MessageBox.Show(this, "BRINOREX MAX установлен. Папка data сохранена.\nАвтозапуск и службы не добавлены.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Closing is queued rather than done at once, so the click handler and its finally
            // block finish first.
            BeginInvoke(new Action(Close));
        }
        catch (Exception ex)
        {
            // Every failure lands here. Anything already copied, created or registered before the
            // error stays as it is.
            state.Text = "Ошибка установки"; MessageBox.Show(this, "Установка не завершена:\n" + ex.Message, InstallFolderName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { install.Enabled = true; }
    }

    /// <summary>
    /// Late-bound COM through WScript.Shell builds the .lnk. If the chosen .ico file is missing,
    /// the executable's first icon is used instead.
    /// </summary>
    private static void MakeShortcut(string path, string target, string ico, string workingDirectory)
    {
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(path);
        shortcut.TargetPath = target; shortcut.WorkingDirectory = workingDirectory; shortcut.IconLocation = File.Exists(ico) ? ico + ",0" : target + ",0";
        shortcut.Description = "BRINOREX MAX Desktop"; shortcut.Save();
    }
}

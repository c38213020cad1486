/*
 * Checks a fixed HTTPS manifest for a newer release and accepts it only after an RSA-PSS SHA-256
 * signature check against the embedded public key. With the user's consent it then downloads the
 * installer, checks its length and SHA-256 against the signed manifest, and offers to launch it.
 * CheckAsync is the entry point: it gates automatic runs and uses a semaphore so only one check
 * runs at a time. CheckCoreAsync drives the flow through DownloadCappedAsync, ValidateRelease and
 * DownloadInstallerAsync, and the automatic flag decides whether failures and "no update" results
 * are shown.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelbeDor;

internal static class UpdateService
{
    private const string ManifestUrl = "https://northwind-updates.example/updates/brinorex-max/stable.json";
    /// <summary>
    /// Cap of 64 KiB on both the downloaded envelope and the decoded manifest inside it.
    /// </summary>
    private const long MaxManifestBytes = 64L * 1024;
    /// <summary>
    /// Largest installer size (1 GiB) that a signed manifest may declare.
    /// </summary>
    private const long MaxInstallerBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Single-slot semaphore. CheckAsync tries it without waiting, so a second concurrent check
    /// returns at once instead of queueing.
    /// </summary>
    private static readonly SemaphoreSlim CheckLock = new(1, 1);
    /// <summary>
    /// With case-sensitive matching, JSON keys must match the record property names exactly, for
    /// example "ManifestBase64". The depth limit applies to both the envelope and the manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        MaxDepth = 8
    };

    /// <summary>
    /// Automatic runs return silently when preferences say not to check, when no key is configured,
    /// or when another check holds the lock. Manual runs report the last two cases.
    /// </summary>
    internal static async Task CheckAsync(Form owner, ToolStripStatusLabel status, bool automatic = false)
    {
        if (automatic && !UpdatePreferences.ShouldRunAutomaticCheck()) return;
        if (string.IsNullOrWhiteSpace(UpdateTrust.PublicKeyPem))
        {
            if (!automatic && !owner.IsDisposed) BrinorexDialogs.Info(owner, "Проверка обновлений отключена: разработчик ещё не настроил публичный ключ подписи.\nНеподписанные выпуски не принимаются.", "BRINOREX MAX — обновления", false);
            return;
        }
        // WaitAsync(0) never blocks: it returns false at once if the slot is taken.
        if (!await CheckLock.WaitAsync(0))
        {
            if (!automatic && !owner.IsDisposed) status.Text = "Проверка обновлений уже выполняется";
            return;
        }
        try
        {
            await CheckCoreAsync(owner, status, automatic);
        }
        finally
        {
            // Runs in finally so the slot is freed however the check ends.
            CheckLock.Release();
        }
    }

    private static async Task CheckCoreAsync(Form owner, ToolStripStatusLabel status, bool automatic)
    {
        if (!automatic && !owner.IsDisposed) status.Text = "Проверка обновлений BRINOREX…";
        try
        {
            using var http = CreateHttpClient(TimeSpan.FromSeconds(15));
            var manifestUri = new Uri(ManifestUrl);
            var envelopeBytes = await DownloadCappedAsync(http, manifestUri, MaxManifestBytes);
            SignedEnvelope envelope = JsonSerializer.Deserialize<SignedEnvelope>(envelopeBytes, JsonOptions)
                ?? throw new InvalidDataException("Пустой манифест обновления.");
            // The signature covers these exact decoded bytes, so the bytes themselves are
            // verified, and they are parsed only afterwards.
            byte[] manifest = Convert.FromBase64String(envelope.ManifestBase64);
            byte[] signature = Convert.FromBase64String(envelope.SignatureBase64);
            // 128 to 1024 signature bytes corresponds to RSA moduli of 1024 to 8192 bits.
            if (manifest.Length > MaxManifestBytes || signature.Length is < 128 or > 1024)
                throw new InvalidDataException("Неверный размер подписанных данных.");
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(UpdateTrust.PublicKeyPem);
                // No manifest field is read before this verification succeeds.
                if (!rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    throw new CryptographicException("Цифровая подпись обновления неверна.");
            }
            ReleaseInfo release = JsonSerializer.Deserialize<ReleaseInfo>(manifest, JsonOptions)
                ?? throw new InvalidDataException("Не удалось прочитать подписанные сведения.");
            ValidateRelease(release);
            if (owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated)
            {
                // The form was closed while the HTTP check was still running.
                // Never try to show UI or start an installer after Close() has begun.
                return;
            }
            // The automatic check is recorded only after the manifest has verified and validated,
            // so download, signature and validation failures skip this call.
            if (automatic)
            {
                try { UpdatePreferences.RecordVerifiedAutomaticCheck(); }
                catch (IOException) { /* A read-only profile must not interrupt startup. */ }
                catch (UnauthorizedAccessException) { /* The next ordinary run may retry the private write. */ }
            }
            var latest = Version.Parse(release.Version);
            var current = typeof(Program).Assembly.GetName().Version ?? new Version(0, 0);
            if (latest <= current)
            {
                if (!automatic)
                {
                    status.Text = "BRINOREX MAX — обновлений нет";
                    BrinorexDialogs.Info(owner, $"Установлена версия {current}.\nНовых подписанных выпусков нет.", "BRINOREX MAX — обновления", false);
                }
                return;
            }
            status.Text = $"Доступно обновление BRINOREX MAX {latest}";
            // Size is shown in MiB; for example 52428800 bytes appears as 50.0.
            if (BrinorexDialogs.Confirm(owner,
                $"Доступна версия BRINOREX MAX {latest}.\nСейчас: {current}.\n\n" +
                $"Что нового: {release.Notes}\n\n" +
                $"Размер файла: {release.SizeBytes / 1_048_576.0:F1} МиБ.\n" +
                "Подлинность сведений о выпуске проверена по подписи BRINOREX.\n\n" +
                "Скачать установщик сейчас? Можно отложить обновление.",
                "BRINOREX MAX — новое обновление", "Скачать", "Позже", false) != DialogResult.Yes)
            {
                status.Text = "Обновление доступно — отложено";
                return;
            }
            // The user asked for this download, so its failures are reported even when an
            // automatic check offered it.
            automatic = false;
            string updateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORTHWIND LABS", "Updates", "BRINOREX MAX");
            Directory.CreateDirectory(updateDirectory);
            // The download first goes to a ".download" sibling. This code writes the final name
            // only by renaming after the hash matches.
            string setupFile = Path.Combine(updateDirectory, $"BRINOREX-MAX-Setup-v{latest}.exe");
            string partial = setupFile + ".download";

            // The window shares this token source, and the exception filter below treats its
            // cancellation as a user cancel.
            using var downloadCancel = new CancellationTokenSource();
            using var downloadWindow = new UpdateDownloadWindow(downloadCancel, release.SizeBytes);
            try
            {
                status.Text = "Загрузка установщика…";
                downloadWindow.Show(owner);
                // Progress<T> invokes the handler on the synchronization context captured at
                // construction.
                var progress = new Progress<long>(downloadWindow.Report);
                using (var downloadHttp = CreateHttpClient(TimeSpan.FromMinutes(10)))
                {
                    byte[] actual = await DownloadInstallerAsync(downloadHttp, new Uri(release.DownloadUrl), partial, release.SizeBytes, progress, downloadCancel.Token);
                    // Checked again in case cancellation arrives after the last read completes.
                    downloadCancel.Token.ThrowIfCancellationRequested();
                    downloadWindow.SetVerifying();
                    // ValidateRelease guarantees 64 hex digits, so expected is 32 bytes, the same
                    // as the computed digest. FixedTimeEquals returns false on any length
                    // mismatch.
                    byte[] expected = Convert.FromHexString(release.Sha256);
                    if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                        throw new CryptographicException("SHA-256 установщика не совпадает с подписанным манифестом.");
                    File.Move(partial, setupFile, true);
                }
            }
            catch (OperationCanceledException) when (downloadCancel.IsCancellationRequested)
            {
                status.Text = "Загрузка обновления отменена пользователем";
                return;
            }
            finally
            {
                downloadWindow.Finish();
                // After a successful move this path no longer exists. After a cancel or failure,
                // the incomplete or unverified file is removed.
                if (File.Exists(partial)) File.Delete(partial);
            }
            // The form may have closed during the download, so it is checked again before showing
            // UI.
            if (owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated) return;
            status.Text = "Пакет обновления проверен";
            if (BrinorexDialogs.Confirm(owner,
                "Установщик скачан и проверен.\n\nЗакрыть BRINOREX MAX и запустить установщик?\n" +
                "При установке профиль data должен сохраниться.\nОбходить SmartScreen не следует.",
                "BRINOREX MAX — установка обновления", "Установить", "Позже", false) == DialogResult.Yes)
            {
                // Shell execution lets the operating system launch the installer, including any
                // elevation it requests. The app then closes.
                Process.Start(new ProcessStartInfo(setupFile) { UseShellExecute = true });
                owner.Close();
            }
            else status.Text = "Обновление скачано — установка отложена";
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            if (!automatic && !owner.IsDisposed)
            {
                status.Text = "Сервер обновлений пока не настроен";
                BrinorexDialogs.Info(owner, "Сервер BRINOREX пока не опубликовал канал обновлений (HTTP 404).", "BRINOREX MAX — обновления", false);
            }
        }
        catch (Exception ex)
        {
            if (!automatic && !owner.IsDisposed)
            {
                status.Text = "Проверка обновления не завершена";
                BrinorexDialogs.Info(owner, "Не удалось безопасно проверить обновление. Ничего не установлено.\n\n" + ex.Message, "BRINOREX MAX — обновления", true);
            }
        }
    }

    /// <summary>
    /// With redirects off, a 3xx response is not followed and fails EnsureSuccessStatusCode.
    /// Cookies are not kept between requests.
    /// </summary>
    private static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        return new HttpClient(handler) { Timeout = timeout };
    }

    private static async Task<byte[]> DownloadCappedAsync(HttpClient http, Uri url, long maxBytes)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // no-cache asks caches between client and server to revalidate, so a stale manifest is not
        // served.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false and skips this check, so the loop cap still
        // applies. Example: with 65000 bytes buffered, a 16384-byte read gives 81384 > 65536 and
        // throws before writing.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException("Манифест превышает лимит размера.");
        using var stream = await response.Content.ReadAsStreamAsync();
        using var result = new MemoryStream();
        byte[] buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            if (result.Length + read > maxBytes) throw new InvalidDataException("Слишком большой ответ сервера.");
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Major must be 0 and Minor at least 4, so 0.4.0 passes while 1.0 and 0.3.9 fail. \A and \z
    /// anchor the hash to exactly 64 hex digits with no trailing newline. A null Notes is rejected
    /// along with notes over 2000 characters.
    /// </summary>
    private static void ValidateRelease(ReleaseInfo release)
    {
        if (!string.Equals(release.Product, "BRINOREX-MAX", StringComparison.Ordinal))
            throw new InvalidDataException("Подписан другой продукт.");
        if (!Version.TryParse(release.Version, out var version) || version.Major != 0 || version.Minor < 4)
            throw new InvalidDataException("Неверная версия релиза.");
        if (release.SizeBytes is <= 0 or > MaxInstallerBytes)
            throw new InvalidDataException("Недопустимый размер установщика.");
        if (release.Sha256 is null || !Regex.IsMatch(release.Sha256, "\\A[0-9a-fA-F]{64}\\z"))
            throw new InvalidDataException("Неверная контрольная сумма.");
        if (release.Notes is null || release.Notes.Length > 2000)
            throw new InvalidDataException("Слишком длинное описание выпуска.");
        // HTTPS, the fixed host, port 443, the releases path prefix and the .exe suffix pin the
        // download location. User info, query and fragment are refused.
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || !string.Equals(url.Host, "northwind-updates.example", StringComparison.OrdinalIgnoreCase) ||
            url.Port != 443 || !string.IsNullOrEmpty(url.UserInfo) || !string.IsNullOrEmpty(url.Query) || !string.IsNullOrEmpty(url.Fragment) ||
            !url.AbsolutePath.StartsWith("/updates/brinorex-max/releases/", StringComparison.Ordinal) ||
            !url.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Адрес файла вне официального каталога BRINOREX.");
    }

    /// <summary>
    /// Outer JSON object: the base64 manifest bytes and the base64 signature over them.
    /// </summary>
    private sealed record SignedEnvelope(string ManifestBase64, string SignatureBase64);
    private sealed record ReleaseInfo(string Product, string Version, string DownloadUrl, string Sha256, long SizeBytes, string Notes);

    /// <summary>
    /// Hashes exactly the bytes it writes to localPath. Length is checked against Content-Length
    /// when present, against a running total during reads, and exactly at the end.
    /// </summary>
    private static async Task<byte[]> DownloadInstallerAsync(HttpClient http, Uri url, string localPath, long expectedBytes, IProgress<long> progress, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength != expectedBytes)
            throw new InvalidDataException("Размер файла не совпадает с подписанным манифестом.");
        using var remote = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create truncates any leftover partial file, and FileShare.None keeps other
        // handles out while writing.
        using var local = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[128 * 1024];
        long total = 0;
        int read;
        while ((read = await remote.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            total += read;
            // Example: with 1000 bytes expected, a running total of 1024 throws before that chunk
            // is hashed or written.
            if (total > expectedBytes) throw new InvalidDataException("Сервер передал больше данных, чем указано в манифесте.");
            hash.AppendData(buffer, 0, read);
            await local.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            progress.Report(total);
        }
        await local.FlushAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (total != expectedBytes) throw new InvalidDataException("Файл загружен не полностью.");
        // Returns the 32-byte SHA-256 of everything written.
        return hash.GetHashAndReset();
    }
}

// Stand-in for the update server northwind-updates.example, which can't be had here.
//   serve PORT ROOT CERTIFICATE: an HTTPS proxy on 127.0.0.1:PORT (0 picks a free port; the line
//     "Listening on 127.0.0.1:N" tells which). It answers "CONNECT northwind-updates.example:443"
//     with 200, then speaks TLS with a certificate for that host that it creates at start and
//     writes to CERTIFICATE (PEM), so Mono can be told to trust it with cert-sync --user. Inside,
//     GET answers with the file at that path under ROOT, or 404 where there is none.
//   publish ROOT SETUP [NOTES]: copies SETUP to ROOT/updates/brinorex-max/releases/ and writes
//     ROOT/updates/brinorex-max/stable.json, the signed envelope the app reads, computed from that
//     file and signed RSA-PSS SHA-256 with a key of this stand-in's own, not the vendor's.
// The app reaches it with https_proxy=http://127.0.0.1:PORT.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

const string Host = "northwind-updates.example";
const string Channel = "updates/brinorex-max";

switch (args)
{
    case ["serve", var port, var root, var certificateFile]:
        await ServeAsync(int.Parse(port), Path.GetFullPath(root), certificateFile);
        return 0;
    case ["publish", var root, var setup, ..] :
        Publish(root, setup, args.Length > 3 ? args[3] : "Сборка, опубликованная тестовым сервером обновлений.");
        return 0;
    default:
        Console.Error.WriteLine("usage: UpdateServer serve PORT ROOT CERTIFICATE | publish ROOT SETUP [NOTES]");
        return 2;
}

static void Publish(string root, string setup, string notes)
{
    string version = AssemblyName.GetAssemblyName(setup).Version!.ToString(3);
    string fileName = $"BRINOREX-MAX-Setup-v{version}.exe";
    string releases = Path.Combine(root, Channel, "releases");
    Directory.CreateDirectory(releases);
    File.Copy(setup, Path.Combine(releases, fileName), true);
    byte[] bytes = File.ReadAllBytes(setup);
    byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
    {
        Product = "BRINOREX-MAX",
        Version = version,
        DownloadUrl = $"https://{Host}/{Channel}/releases/{fileName}",
        Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
        SizeBytes = (long)bytes.Length,
        Notes = notes
    });
    using var key = RSA.Create(3072);
    byte[] signature = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    File.WriteAllText(Path.Combine(root, Channel, "stable.json"), JsonSerializer.Serialize(new
    {
        ManifestBase64 = Convert.ToBase64String(manifest),
        SignatureBase64 = Convert.ToBase64String(signature)
    }));
    Console.WriteLine($"Published {fileName} ({version}, {bytes.Length} bytes)");
}

static async Task ServeAsync(int port, string root, string certificateFile)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(Host);
    request.CertificateExtensions.Add(names.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    Console.WriteLine($"Listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            try { await HandleAsync(client, root, certificate); }
            catch (Exception ex) when (ex is IOException or AuthenticationException or SocketException) { }
            finally { client.Dispose(); }
        });
    }
}

static async Task HandleAsync(TcpClient client, string root, X509Certificate2 certificate)
{
    var network = client.GetStream();
    string[] connect = (await ReadHeadAsync(network) ?? "").Split(' ');
    if (connect is not ["CONNECT", $"{Host}:443", ..])
    {
        await WriteAsync(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        return;
    }
    await WriteAsync(network, "HTTP/1.1 200 Connection established\r\n\r\n");
    using var tls = new SslStream(network);
    await tls.AuthenticateAsServerAsync(certificate);
    while (await ReadHeadAsync(tls) is { } head)
    {
        string[] line = head.Split(' ');
        string path = Uri.UnescapeDataString(line.Length > 1 ? line[1].Split('?')[0] : "/");
        string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
        if (line[0] != "GET")
            await WriteAsync(tls, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n");
        else if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            await WriteAsync(tls, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
        else
        {
            byte[] body = await File.ReadAllBytesAsync(file);
            await WriteAsync(tls, $"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {body.Length}\r\n\r\n");
            await tls.WriteAsync(body);
        }
    }
}

// Reads one request head up to the blank line and returns its first line, or null at the end.
static async Task<string?> ReadHeadAsync(Stream stream)
{
    var head = new List<byte>();
    var one = new byte[1];
    while (await stream.ReadAsync(one) == 1)
    {
        head.Add(one[0]);
        if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r')
            return Encoding.ASCII.GetString(head.ToArray()).Split("\r\n")[0];
    }
    return null;
}

static async Task WriteAsync(Stream stream, string text) => await stream.WriteAsync(Encoding.ASCII.GetBytes(text));

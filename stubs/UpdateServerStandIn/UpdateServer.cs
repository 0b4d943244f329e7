// Stand-in for the update server at https://updates.example, which cannot be reached here: an HTTPS proxy on 127.0.0.1
// that tunnels CONNECT updates.example:443 into TLS and serves the signed manifest SoftwareUpdate asks for and the zip it names.
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace VectorForge.Stubs;

public sealed class UpdateServer : IDisposable
{
    public const string ManifestPath = "/wp-content/uploads/vectorforge/update.json", ZipPath = "/wp-content/uploads/vectorforge/VectorForgeSetup-win-x64.zip", Entry = "VectorForgeSetup.exe";
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public X509Certificate2 Certificate { get; } = CreateCertificate();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public string Envelope { get; set; } = "";
    public byte[] Zip { get; set; } = [];

    public UpdateServer() { listener.Start(); _ = AcceptAsync(); }

    public void Serve(string version, byte[] installer) => (Zip, Envelope) = Build(version, installer);

    public static (byte[] Zip, string Envelope) Build(string version, byte[] installer)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry(Entry).Open()) entry.Write(installer);
        var zip = buffer.ToArray();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { Product = "vectorforge", Platform = "win-x64", Version = version, Url = "https://updates.example" + ZipPath, Bytes = (long)zip.Length, Sha256 = Convert.ToHexString(SHA256.HashData(zip)), Entry, InstallerSha256 = Convert.ToHexString(SHA256.HashData(installer)) });
        return (zip, Sign(payload));
    }

    private static string Sign(byte[] payload)
    {
        using var key = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("UpdateSigningKey.pem")!);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key.ReadToEnd());
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }

    public void Dispose() { listener.Stop(); Certificate.Dispose(); }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        try
        {
            var network = client.GetStream();
            if (!(await ReadHeadAsync(network)).StartsWith("CONNECT updates.example:443 ")) { await RespondAsync(network, "403 Forbidden", []); return; }
            await network.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            await using var tls = new SslStream(network);
            await tls.AuthenticateAsServerAsync(Certificate);
            var request = (await ReadHeadAsync(tls)).Split(' ');
            var body = request[0] != "GET" ? null : request[1] == ManifestPath ? Encoding.UTF8.GetBytes(Envelope) : request[1] == ZipPath ? Zip : null;
            await RespondAsync(tls, body is null ? "404 Not Found" : "200 OK", body ?? []);
        }
        catch (Exception e) when (e is IOException or SocketException or AuthenticationException) { }
    }

    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder(); var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            if (await stream.ReadAsync(one) == 0 || head.Length > 16 << 10) throw new IOException("request head incomplete");
            head.Append((char)one[0]);
        }
        return head.ToString();
    }

    private static async Task RespondAsync(Stream stream, string status, byte[] body)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/octet-stream\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=updates.example", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder(); names.AddDnsName("updates.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
    }
}

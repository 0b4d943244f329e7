/*
 * Checks for, authenticates and fetches application updates. CheckAsync reads a small signed JSON
 * envelope, and Verify checks its RSA signature against a PEM key embedded in the assembly before
 * validating the decoded offer's fields. The offer is returned only when it is newer than the
 * running assembly. DownloadAsync then streams the zip into a fresh folder, checks it with
 * VerifyFile, extracts the named installer entry and checks that file too. DownloadAsync does not
 * repeat Verify's checks on the offer it is given.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VectorForge.Services;

public static class SoftwareUpdate
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };

    public static UpdateOffer Verify(string envelope, string publicKey)
    {
        using var document = JsonDocument.Parse(envelope);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        // The signature covers the raw payload bytes and is checked before the payload is
        // deserialized.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new IOException("更新签名验证失败");
        var offer = JsonSerializer.Deserialize<UpdateOffer>(payload, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new IOException("清单为空");
        var uri = new Uri(offer.Url);
        // The declared size must be 1 byte to 512L << 20 = 536,870,912 bytes. Only the length of
        // each hash is checked. Entry must be a bare file name, so the later Path.Combine stays
        // inside the download folder.
        if (offer.Product != "vectorforge" || offer.Platform != "win-x64" || !Version.TryParse(offer.Version, out var version) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Host != "updates.example" || offer.Bytes <= 0 || offer.Bytes > 512L << 20 ||
            offer.Sha256.Length != 64 || offer.InstallerSha256.Length != 64 || Path.GetFileName(offer.Entry) != offer.Entry || !offer.Entry.EndsWith(".exe")) throw new IOException("更新清单不符合产品要求");
        return offer;
    }

    public static async Task<UpdateOffer?> CheckAsync()
    {
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await Client.GetAsync("https://updates.example/wp-content/uploads/vectorforge/update.json", HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
        using var buffer = new MemoryStream();
        var data = new byte[4096]; int read;
        // Each chunk is checked before it is written, against a cap of 64 << 10 = 65,536 bytes. A
        // 62,000-byte buffer plus a 4,096-byte read would throw.
        while ((read = await stream.ReadAsync(data, cancellation.Token)) > 0) { if (buffer.Length + read > 64 << 10) throw new IOException("更新清单过大"); buffer.Write(data, 0, read); }
        using var key = typeof(SoftwareUpdate).Assembly.GetManifestResourceStream("VectorForge.UpdatePublicKey.pem")!;
        using var reader = new StreamReader(key);
        var offer = Verify(Encoding.UTF8.GetString(buffer.ToArray()), reader.ReadToEnd());
        // Returns null when the offered version is equal to or older than the running assembly's
        // version.
        return new Version(offer.Version) > typeof(SoftwareUpdate).Assembly.GetName().Version ? offer : null;
    }

    public static void VerifyFile(string path, long bytes, string sha256)
    {
        using var file = File.OpenRead(path);
        // ToHexString gives uppercase, hence the case-insensitive compare. On a size mismatch, ||
        // skips hashing.
        if (file.Length != bytes || !Convert.ToHexString(SHA256.HashData(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("更新文件大小或 SHA-256 不符");
    }

    public static async Task<string> DownloadAsync(UpdateOffer offer)
    {
        // Each download gets its own GUID folder, and CreateNew below fails if the file already
        // exists.
        var directory = Path.Combine(AppPaths.DataDirectory, "updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var archive = Path.Combine(directory, "download.zip");
        using var response = await Client.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using (var input = await response.Content.ReadAsStreamAsync())
        await using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[81920]; long total = 0; int count;
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // Reading stops as soon as more bytes arrive than declared. A short download is caught
            // by VerifyFile's length check.
            while ((count = await input.ReadAsync(buffer, cancellation.Token)) > 0) { total += count; if (total > offer.Bytes) throw new IOException("下载超过声明大小"); await output.WriteAsync(buffer.AsMemory(0, count), cancellation.Token); }
        }
        VerifyFile(archive, offer.Bytes, offer.Sha256);
        using var bundle = ZipFile.OpenRead(archive);
        var installer = bundle.GetEntry(offer.Entry) ?? throw new IOException("缺少安装包");
        // The uncompressed size must lie between 1,000,000 and 536,870,912 bytes before anything
        // is extracted.
        if (installer.Length > 512L << 20 || installer.Length < 1_000_000) throw new IOException("安装包大小异常");
        var path = Path.Combine(directory, offer.Entry);
        using (var input = installer.Open()) using (var output = new FileStream(path, FileMode.CreateNew)) input.CopyTo(output);
        VerifyFile(path, installer.Length, offer.InstallerSha256);
        return path;
    }
}

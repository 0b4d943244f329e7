/*
 * Runs SoftwareUpdate against the UpdateServer fixture. A newer signed release is offered and its
 * installer downloaded, and the same version is not offered. A payload edited after signing fails
 * Verify, and a download that differs from the manifest is refused. The constructor routes HTTPS
 * through the fixture via HTTPS_PROXY and adds the fixture's certificate to the current user's
 * root store; Dispose removes it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using VectorForge.Services;
using VectorForge.Stubs;

namespace VectorForge.Tests;

public sealed class SoftwareUpdateTests : IClassFixture<UpdateServer>, IDisposable
{
    private readonly UpdateServer server;
    private readonly X509Store store = new(StoreName.Root, StoreLocation.CurrentUser);
    private readonly X509Certificate2 trusted;
    /// <summary>
    /// Fresh random installer bytes for each test, since xUnit builds a new instance per test.
    /// </summary>
    private readonly byte[] installer = RandomNumberGenerator.GetBytes(1_200_000);

    public SoftwareUpdateTests(UpdateServer server)
    {
        this.server = server;
        // SoftwareUpdate's static HttpClient reads the proxy once, on its first request.
        Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{server.Port}");
        // Loaded as a separate object from the raw data, so Dispose can remove and dispose it
        // without touching the fixture's certificate.
        trusted = X509CertificateLoader.LoadCertificate(server.Certificate.RawData);
        store.Open(OpenFlags.ReadWrite);
        store.Add(trusted);
    }

    public void Dispose() { store.Remove(trusted); store.Dispose(); trusted.Dispose(); }

    [Fact]
    public async Task NewerReleaseIsOfferedAndItsInstallerDownloaded()
    {
        server.Serve("1.3.3", installer);
        var offer = await SoftwareUpdate.CheckAsync();
        Assert.Equal("1.3.3", offer?.Version);
        // DownloadAsync returns a file path whose bytes must equal the installer served.
        Assert.Equal(installer, File.ReadAllBytes(await SoftwareUpdate.DownloadAsync(offer!)));
    }

    [Fact]
    public async Task SameVersionIsNotOffered()
    {
        server.Serve("1.3.2", installer);
        Assert.Null(await SoftwareUpdate.CheckAsync());
    }

    [Fact]
    public void PayloadChangedAfterSigningIsRefused()
    {
        var envelope = JsonNode.Parse(UpdateServer.Build("1.3.3", installer).Envelope)!;
        // Decodes the base64 payload, swaps the version and re-encodes it, leaving the signature
        // as it was built for the old payload.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"]!)).Replace("1.3.3", "9.9.9");
        envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        // Verify is given the public key embedded in the VectorForge assembly and must throw
        // IOException.
        Assert.Throws<IOException>(() => SoftwareUpdate.Verify(envelope.ToJsonString(), PublicKey()));
    }

    [Fact]
    public async Task DownloadThatDiffersFromManifestIsRefused()
    {
        server.Serve("1.3.3", installer);
        var offer = await SoftwareUpdate.CheckAsync();
        // Flips one bit 100 bytes from the end of the served zip after the offer is made, so the
        // download no longer matches the manifest.
        var zip = server.Zip.ToArray(); zip[^100] ^= 1; server.Zip = zip;
        await Assert.ThrowsAsync<IOException>(() => SoftwareUpdate.DownloadAsync(offer!));
    }

    private static string PublicKey()
    {
        using var reader = new StreamReader(typeof(SoftwareUpdate).Assembly.GetManifestResourceStream("VectorForge.UpdatePublicKey.pem")!);
        return reader.ReadToEnd();
    }
}

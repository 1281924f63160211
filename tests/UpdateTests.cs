using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVITIA.Core;

namespace WELVITIA.Tests;

public class UpdateTests
{
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly Dictionary<string, UpdatePublicKey> Keys = new() { ["test"] = new("test", Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo()), 8, 100) };
    static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer bytes");

    static string Envelope(string version = "1.0.9", long sequence = 10, long size = 15, string keyId = "test", byte[]? installer = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { version, url = "http://downloads.test/setup.exe", sha256 = Convert.ToHexString(SHA256.HashData(installer ?? Installer)), size, sequence, minimum_supported = "1.0.0" });
        return JsonSerializer.Serialize(new { key_id = keyId, payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(Signer.SignData(payload, HashAlgorithmName.SHA256)) });
    }

    /// <summary>Serves the manifest at the manifest address and the installer bytes anywhere else.</summary>
    sealed class Server(string manifest, byte[] installer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(request.RequestUri!.AbsolutePath.EndsWith(".json") ? Encoding.UTF8.GetBytes(manifest) : installer) });
    }

    [Fact]
    public void VerifyReadsAGoodEnvelopeAndRefusesAChangedOrForeignOne()
    {
        var envelope = Envelope();
        var release = SignedUpdates.Verify(envelope, Keys);
        Assert.Equal(new WindowsRelease("1.0.9", "http://downloads.test/setup.exe", Convert.ToHexString(SHA256.HashData(Installer)), 15, envelope, 10, "1.0.0"), release);
        var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(envelope)!;
        fields["payload"] = Convert.ToBase64String(Convert.FromBase64String(fields["payload"]).Select(b => b == (byte)'9' ? (byte)'8' : b).ToArray());
        Assert.Throws<InvalidDataException>(() => SignedUpdates.Verify(JsonSerializer.Serialize(fields), Keys));
        Assert.Throws<InvalidDataException>(() => SignedUpdates.Verify(Envelope(keyId: "other"), Keys));
        Assert.Throws<InvalidDataException>(() => SignedUpdates.Verify(Envelope(sequence: 101), Keys));
        Assert.Throws<InvalidDataException>(() => SignedUpdates.Verify("{\"key_id\":\"test\"}", Keys));
        Assert.Throws<InvalidDataException>(() => SignedUpdates.Verify(Envelope(), null));
    }

    [Fact]
    public async Task CheckSavesTheSequenceOnlyForANewerRelease()
    {
        var saved = new List<long>();
        using (var updater = new WindowsUpdater(new Server(Envelope(sequence: 12), Installer), "1.0.8", () => 8, saved.Add, Keys))
            Assert.Equal(12, (await updater.CheckAsync()).Sequence);
        using (var updater = new WindowsUpdater(new Server(Envelope("1.0.8", 13), Installer), "1.0.8", () => 8, saved.Add, Keys))
            Assert.False((await updater.CheckAsync()).IsNewerThan("1.0.8"));
        Assert.Equal([12L], saved);
    }

    [Fact]
    public async Task CheckRefusesARollbackAndAnOversizedManifest()
    {
        using var rollback = new WindowsUpdater(new Server(Envelope(sequence: 10), Installer), "1.0.8", () => 11, _ => { }, Keys);
        await Assert.ThrowsAsync<InvalidDataException>(() => rollback.CheckAsync());
        using var oversized = new WindowsUpdater(new Server(Envelope() + new string(' ', 65536), Installer), "1.0.8", () => 8, _ => { }, Keys);
        await Assert.ThrowsAsync<InvalidDataException>(() => oversized.CheckAsync());
    }

    [Fact]
    public async Task DownloadReturnsOnlyTheSignedInstaller()
    {
        using var updater = new WindowsUpdater(new Server(Envelope(), Installer), "1.0.8", () => 8, _ => { }, Keys);
        var path = await updater.DownloadAsync(await updater.CheckAsync());
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
        using var longer = new WindowsUpdater(new Server(Envelope(), [.. Installer, 0]), "1.0.8", () => 8, _ => { }, Keys);
        await Assert.ThrowsAsync<InvalidDataException>(async () => await longer.DownloadAsync(await longer.CheckAsync()));
        var changed = Encoding.UTF8.GetBytes("installer bytez");
        using var other = new WindowsUpdater(new Server(Envelope(), changed), "1.0.8", () => 8, _ => { }, Keys);
        await Assert.ThrowsAsync<InvalidDataException>(async () => await other.DownloadAsync(await other.CheckAsync()));
    }

    [Fact]
    public async Task LaunchRefusesAPathThisUpdaterDidNotDownload()
    {
        using var updater = new WindowsUpdater(new Server(Envelope(), Installer), "1.0.8", () => 8, _ => { }, Keys);
        var release = await updater.CheckAsync();
        var path = await updater.DownloadAsync(release);
        var elsewhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        File.Copy(path, elsewhere);
        try { Assert.Throws<InvalidDataException>(() => updater.LaunchVerifiedInstaller(release, elsewhere)); }
        finally { updater.Dispose(); File.Delete(elsewhere); Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }
}

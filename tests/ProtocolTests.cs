using System.Text;
using System.Text.Json;
using WELVITIA.Core;

namespace WELVITIA.Tests;

public class ProtocolTests
{
    const string Key = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
    const string OtherKey = "AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE=";
    static readonly TunnelProfile Profile = new("10.8.0.2/32", ["1.1.1.1", "8.8.8.8"], OtherKey, "vpn.example:51820", ["0.0.0.0/0", "::/0"], Key);

    static Task<string> Read(string text) => BoundedMessages.ReadLineAsync(new StringReader(text), CancellationToken.None);

    [Fact]
    public async Task FramesHoldExactlyTheLimitAndRefuseBreaksOnBothSides()
    {
        var full = new string('a', BoundedMessages.Limit);
        Assert.Equal(full, await Read(full + "\n"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(full + "a\n"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("a\rb\n"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("a\0b\n"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read("no newline"));
        foreach (var bad in new[] { full + "a", "a\rb", "a\nb", "a\0b" })
            await Assert.ThrowsAsync<InvalidDataException>(() => BoundedMessages.WriteLineAsync(new MemoryStream(), bad, CancellationToken.None));
        var written = new MemoryStream();
        await BoundedMessages.WriteLineAsync(written, full, CancellationToken.None);
        Assert.Equal(full + "\n", Encoding.UTF8.GetString(written.ToArray()));
    }

    [Fact]
    public void HandshakesAreFreshForThreeMinutesAndCountersSumAcrossPeers()
    {
        Assert.Equal(TunnelState.Disconnected, HandshakeState.FromUapi(false, "last_handshake_time_sec=1000", 1000).State);
        Assert.Equal(TunnelState.Connecting, HandshakeState.FromUapi(true, null, 1000).State);
        Assert.Equal(TunnelState.Connected, HandshakeState.FromUapi(true, "last_handshake_time_sec=1000", 1180).State);
        Assert.Equal(TunnelState.Degraded, HandshakeState.FromUapi(true, "last_handshake_time_sec=1000", 1181).State);
        Assert.Equal(TunnelState.Degraded, HandshakeState.FromUapi(true, "last_handshake_time_sec=2000", 1000).State);
        var status = HandshakeState.FromUapi(true, "rx_bytes=5\ntx_bytes=2\nbroken\nrx_bytes=-9\nlast_handshake_time_sec=990\nrx_bytes=7\ntx_bytes=4\ntx_bytes=x", 1000);
        Assert.Equal(new TunnelStatus(TunnelState.Connected, 12, 6, 990), status);
    }

    [Fact]
    public void AnUnusableNetworkHoldsConnectedBackAsConnecting()
    {
        var connected = new TunnelStatus(TunnelState.Connected, 1, 2, 3);
        Assert.Equal(connected with { State = TunnelState.Connecting, ErrorCode = "network_pending" }, HandshakeState.WithUsableNetwork(connected, false));
        Assert.Same(connected, HandshakeState.WithUsableNetwork(connected, true));
        var degraded = new TunnelStatus(TunnelState.Degraded);
        Assert.Same(degraded, HandshakeState.WithUsableNetwork(degraded, false));
    }

    [Fact]
    public void BuildConfigWritesTheTunnelConfig()
    {
        Assert.Equal($"[Interface]\nPrivateKey = {Key}\nAddress = 10.8.0.2/32\nDNS = 1.1.1.1, 8.8.8.8\n\n[Peer]\nPublicKey = {OtherKey}\nPresharedKey = {Key}\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = vpn.example:51820\n", Profile.BuildConfig(Key));
        Assert.DoesNotContain("PresharedKey", (Profile with { PresharedKey = null }).BuildConfig(Key));
    }

    public static TheoryData<TunnelProfile, string> Refused => new()
    {
        { Profile, "c2hvcnQ=" },
        { Profile with { PublicKey = Key + "\n" }, Key },
        { Profile with { PresharedKey = "AAAA" }, Key },
        { Profile with { Address = "fd00::2/128" }, Key },
        { Profile with { Address = "10.8.0.2/33" }, Key },
        { Profile with { Address = "10.8.0.2" }, Key },
        { Profile with { Dns = ["1.1"] }, Key },
        { Profile with { Endpoint = "vpn.example" }, Key },
        { Profile with { Endpoint = "vpn.example:0" }, Key },
        { Profile with { AllowedIps = ["0.0.0.0"] }, Key },
    };

    [Theory, MemberData(nameof(Refused))]
    public void BuildConfigRefusesABadValue(TunnelProfile profile, string privateKey) =>
        Assert.ThrowsAny<ArgumentException>(() => profile.BuildConfig(privateKey));

    [Fact]
    public void ParseRequestAcceptsTheProfileJsonThatThePipeClientWrites()
    {
        var line = JsonSerializer.Serialize(new ServiceRequest("connect", Profile, Key));
        Assert.Contains("\"allowed_ips\"", line);
        var request = BoundedMessages.ParseRequest(line);
        Assert.Equal(Profile.BuildConfig(Key), request.Profile!.BuildConfig(request.PrivateKey!));
    }

    [Theory]
    [InlineData("{\"Operation\":\"restart\"}")]
    [InlineData("{\"Operation\":\"connect\"}")]
    [InlineData("{\"Operation\":\"status\",\"PrivateKey\":\"" + Key + "\"}")]
    [InlineData("{\"Operation\":\"connect\",\"PrivateKey\":\"" + Key + "\",\"Profile\":{\"address\":\"10.8.0.2\",\"dns\":[],\"public_key\":\"" + Key + "\",\"endpoint\":\"h:1\",\"allowed_ips\":[]}}")]
    public void ParseRequestRefusesABadRequest(string line) =>
        Assert.ThrowsAny<ArgumentException>(() => BoundedMessages.ParseRequest(line));

    [Fact]
    public void ParseRequestRefusesWhatTheStrictParseRefuses()
    {
        Assert.ThrowsAny<JsonException>(() => BoundedMessages.ParseRequest("{\"Operation\":\"status\",\"Extra\":1}"));
        Assert.ThrowsAny<JsonException>(() => BoundedMessages.ParseRequest("{\"Operation\":\"connect\",\"Operation\":\"status\"}"));
        Assert.Throws<InvalidDataException>(() => BoundedMessages.ParseRequest("[\"status\"]"));
    }
}

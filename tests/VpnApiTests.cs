using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using WELVITIA.Core;

namespace WELVITIA.Tests;

/// <summary>
/// VpnApi against a listener of the test's own, found through VPNRZ_SERVICE as the app finds the
/// backend.
/// </summary>
public sealed class VpnApiTests : IDisposable
{
    readonly HttpListener listener = new();
    readonly VpnApi api;

    public VpnApiTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Environment.SetEnvironmentVariable("VPNRZ_SERVICE", $"http://127.0.0.1:{port}/");
        api = new VpnApi();
    }

    public void Dispose() { api.Dispose(); listener.Close(); }

    /// <summary>Answers the next request with the given status and body and returns what was asked.</summary>
    async Task<(HttpListenerRequest Request, string Body)> Reply(int status, string body, string? location = null)
    {
        var context = await listener.GetContextAsync();
        var sent = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = status;
        if (location is not null) context.Response.RedirectLocation = location;
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        return (context.Request, sent);
    }

    async Task<HttpListenerRequest> Exchange(Func<Task> call, int status = 200, string body = "{}", string? location = null)
    {
        var served = Reply(status, body, location);
        await call();
        return (await served).Request;
    }

    [Fact]
    public async Task TheBearerHeaderFollowsTheSessionAndLogoutDropsItEvenOnFailure()
    {
        api.SetSession("token-1");
        var request = await Exchange(() => api.MeAsync());
        Assert.Equal("/api/v1/me", request.Url!.AbsolutePath);
        Assert.Equal("Bearer token-1", request.Headers["Authorization"]);
        api.SetSession("");
        Assert.Null((await Exchange(() => api.MeAsync())).Headers["Authorization"]);
        api.SetSession("token-2");
        api.SetSession(null!);
        Assert.Null((await Exchange(() => api.MeAsync())).Headers["Authorization"]);
        api.SetSession("token-3");
        var logout = Reply(500, "{\"detail\":\"down\"}");
        await Assert.ThrowsAsync<VpnApiException>(() => api.LogoutAsync());
        Assert.Equal("Bearer token-3", (await logout).Request.Headers["Authorization"]);
        Assert.Null((await Exchange(() => api.MeAsync())).Headers["Authorization"]);
    }

    [Fact]
    public async Task AnErrorStatusCarriesItsDetailAndARedirectIsNotFollowed()
    {
        var served = Reply(409, "{\"detail\":{\"code\":\"device_limit\",\"devices\":[]}}");
        var conflict = await Assert.ThrowsAsync<VpnApiException>(() => api.LoginAsync("a@b.example", "p", "key"));
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        Assert.Equal("device_limit", conflict.Detail.GetProperty("code").GetString());
        var login = JsonDocument.Parse((await served).Body).RootElement;
        Assert.Equal("key", login.GetProperty("client_public_key").GetString());
        Assert.Equal(JsonValueKind.Null, login.GetProperty("replacement_id").ValueKind);
        served = Reply(302, "{}", "http://elsewhere.example/");
        var redirect = await Assert.ThrowsAsync<VpnApiException>(() => api.ServersAsync());
        Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
        await served;
    }

    [Fact]
    public async Task AProfileIsReadFromSnakeCaseAndANullOneIsRefused()
    {
        const string key = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        var served = Reply(200, "{\"address\":\"10.66.0.2/32\",\"dns\":[\"10.66.0.1\"],\"public_key\":\"" + key + "\",\"endpoint\":\"127.0.0.1:51820\",\"allowed_ips\":[\"0.0.0.0/0\"]}");
        var profile = await api.ProfileAsync("VPN-RZ-NL-1");
        Assert.Equal("?server_name=VPN-RZ-NL-1", (await served).Request.Url!.Query);
        Assert.Contains("Endpoint = 127.0.0.1:51820", profile.BuildConfig(key));
        served = Reply(200, "null");
        await Assert.ThrowsAsync<InvalidDataException>(() => api.ProfileAsync("VPN-RZ-BEST"));
        await served;
    }
}

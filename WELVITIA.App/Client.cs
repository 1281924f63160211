/*
 * Holds the signed-in state and drives both the backend API and the local tunnel service. Login or
 * registration yields a token that is stored in the user store and handed to the API client;
 * RefreshAsync then loads the account, servers, devices and plans. Tunnel commands go through
 * ServiceClient. State changes raise Changed, and AccountRevision counts replacements of account
 * data. A one-slot semaphore keeps status polls, connects and disconnects from overlapping.
 */
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using WELVITIA.Core;
using WELVITIA.Tunnel;

namespace WELVITIA.App;

public sealed class Client : IDisposable
{
    public const string Version = "1.0.8";
    readonly UserStore store = new();
    readonly VpnApi api = new();
    public Preferences Preferences { get; set; } = Preferences.Load();
    public AppSession Session { get; private set; }
    public TunnelStatus Status { get; private set; } = new(
        TunnelState.Disconnected, 0, 0, 0, null);
    public JsonElement Account { get; private set; }
    /// <summary>
    /// Incremented whenever account-related data is replaced or cleared, so listeners can tell a
    /// stale snapshot from a fresh one.
    /// </summary>
    public int AccountRevision { get; private set; }
    public bool AccountLoaded
    {
        get {
            return Account.ValueKind == JsonValueKind.Object;
        }
    }
    public JsonElement Servers { get; private set; }
    public JsonElement Devices { get; private set; }
    public JsonElement Plans { get; private set; }
    public long? PingMilliseconds { get; private set; }
    public event Action Changed;
    /// <summary>
    /// Shared by PollAsync, ConnectAsync and DisconnectAsync; connects and disconnects wait for the
    /// slot, while polls give up when it is taken.
    /// </summary>
    readonly SemaphoreSlim operation = new(1, 1);
    public bool ServiceAvailable { get; private set; }
    public string LastDiagnostic { get; private set; }
    /// <summary>
    /// Set by the three-argument RegisterAsync and read by VerifyRegistrationAsync, so verification
    /// must follow it on the same Client.
    /// </summary>
    string registrationPassword;
    /// <summary>
    /// Identities are kept per account. The public key is sent to the backend at login and
    /// registration, and the private key goes to the tunnel service at connect.
    /// </summary>
    public DeviceIdentity Identity(string email) => store.ForAccount(email).GetOrCreateIdentity();

    /// <summary>
    /// The first poll learns the tunnel state. A 401 on refresh drops the stored session, while
    /// other backend errors keep it. The second poll makes sure auto-connect starts only from a
    /// Disconnected tunnel.
    /// </summary>
    public async Task RestoreAsync()
    {
        try { Session = store.ReadAppSession(); }
        catch { store.ClearAppSession(); LastDiagnostic = "session_unavailable"; }
        await PollAsync();
        if (Session is not null) {
            api.SetSession(Session.Token);
            try { await RefreshAsync(); }
            catch (VpnApiException error) when (
                error.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                Session = null; store.ClearAppSession();
            } catch { LastDiagnostic = "backend_unavailable"; }
        }
        await PollAsync();
        if (Preferences.AutoConnect && Session is not null
            && Status.State == TunnelState.Disconnected) {
            try { await ConnectAsync(); }
            catch { LastDiagnostic = "autoconnect_unavailable"; }
        }
    }

    public async Task LoginAsync(string email, string password,
                                 string replacement = null)
    {
        var response = await api.LoginAsync(email, password,
            Identity(email).PublicKey, replacement);
        await AcceptSessionAsync(email, response);
    }

    public async Task RegisterAsync(string email, string password,
                                    string challenge, string code)
    {
        await api.ConfirmVerificationAsync(challenge, code);
        var response = await api.RegisterVerifiedAsync(email, password,
            challenge, Identity(email).PublicKey);
        await AcceptSessionAsync(email, response);
    }

    async Task AcceptSessionAsync(string email, JsonElement result)
    {
        // A missing access_token throws from GetProperty and a null one throws
        // InvalidDataException, both before any state changes.
        var token = result.GetProperty("access_token").GetString()
                    ?? throw new InvalidDataException();
        // The previous account is cleared before the new session is stored; Changed fires even
        // when the refresh fails.
        Account = default;
        AccountRevision++;
        Session = new AppSession(email.Trim().ToLowerInvariant(), token);
        store.SaveAppSession(Session);
        api.SetSession(token);
        try { await RefreshAsync(); } finally { Changed?.Invoke(); }
    }

    public Task<JsonElement> StartVerificationAsync(string email) =>
        api.StartVerificationAsync(email);

    /// <summary>
    /// Starts the e-mail verification and keeps the password for VerifyRegistrationAsync; returns
    /// the challenge that the code confirms.
    /// </summary>
    public async Task<string> RegisterAsync(string email, string password, bool consent)
    {
        // Registration does not start without consent.
        if (!consent) throw new InvalidOperationException();
        var result = await StartVerificationAsync(email);
        registrationPassword = password;
        return result.GetProperty("challenge").GetString()
               ?? throw new InvalidDataException();
    }

    public Task VerifyRegistrationAsync(string email, string challenge, string code) =>
        RegisterAsync(email, registrationPassword ?? throw new InvalidOperationException(),
                      challenge, code);

    public Task<JsonElement> CheckUpdateAsync() =>
        api.VersionAsync(Version);

    public async Task<string> RequestPasswordResetAsync(string email) =>
        (await api.StartPasswordResetAsync(email)).GetProperty("challenge").GetString()
        ?? throw new InvalidDataException();

    public Task<JsonElement> CompletePasswordResetAsync(string email, string challenge,
                                                        string code, string password) =>
        api.CompletePasswordResetAsync(email, challenge, code, password);

    public async Task RefreshAsync()
    {
        // Results that arrive after the session has changed are dropped instead of overwriting
        // newer state. The account is published before the three lists, which are fetched one
        // after another.
        var expectedSession = Session;
        var account = await api.MeAsync();
        if (Session != expectedSession) return;
        Account = account;
        AccountRevision++;
        Changed?.Invoke();
        var servers = await api.ServersAsync();
        var devices = await api.DevicesAsync();
        var plans = await api.PlansAsync();
        // Checked again because the three list requests give another window for a logout or login.
        if (Session != expectedSession) return;
        Servers = servers;
        Devices = devices;
        Plans = plans;
        AccountRevision++;
        Changed?.Invoke();
    }

    public async Task RemoveDeviceAsync(string id)
    {
        // Fails when there is no session, no device list, or no entry with this id.
        if (Session is null || Devices.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException();
        var device = Devices.EnumerateArray().FirstOrDefault(item =>
            item.TryGetProperty("id", out var value) && value.GetString() == id);
        if (device.ValueKind == JsonValueKind.Undefined)
            throw new InvalidOperationException();
        bool current = device.TryGetProperty("current", out var currentValue) &&
                       currentValue.ValueKind == JsonValueKind.True;
        // The tunnel is stopped before the backend removes this device.
        if (current) await DisconnectAsync();
        var result = await api.RemoveDeviceAsync(id);
        // Either the local current flag or the server's current_device_removed reply ends the
        // session locally; Servers are left as they are.
        if (current ||
            result.TryGetProperty("current_device_removed", out var removed) &&
            removed.ValueKind == JsonValueKind.True) {
            store.ClearAppSession();
            Session = null;
            api.SetSession(null);
            Account = Plans = Devices = default;
            AccountRevision++;
            Changed?.Invoke();
            return;
        }
        // Otherwise the entry is dropped from the cached list at once, so listeners see it gone
        // before the full refresh returns.
        Devices = JsonSerializer.SerializeToElement(Devices.EnumerateArray().Where(item =>
            item.GetProperty("id").GetString() != id).ToArray());
        Changed?.Invoke();
        await RefreshAsync();
    }

    public async Task PollAsync()
    {
        // With a zero timeout, the poll returns without notifying while a connect or disconnect
        // holds the slot.
        if (!await operation.WaitAsync(0)) return;
        try {
            var response = await ServiceClient.SendAsync(
                new("status", null, null));
            // Every successful round trip replaces LastDiagnostic with the service's error code.
            ServiceAvailable = response.Ok; Status = response.Status;
            LastDiagnostic = response.ErrorCode;
        } catch {
            ServiceAvailable = false; LastDiagnostic = "service_unavailable";
            // An unreachable service shows up as an Error status instead of an exception for the
            // caller.
            Status = new(TunnelState.Error, 0, 0, 0, "service_unavailable");
        } finally { operation.Release(); }
        Changed?.Invoke();
    }

    public async Task ConnectAsync()
    {
        if (Session is null) throw new InvalidOperationException();
        await operation.WaitAsync();
        try {
            // Connecting is published before the profile request, so the attempt is visible at
            // once.
            Status = new(TunnelState.Connecting, 0, 0, 0, null); Changed?.Invoke();
            var profile = await api.ProfileAsync(Preferences.Server);
            try {
                using var pinger = new Ping();
                var endpoint = new Uri("udp://" + profile.Endpoint).Host;
                var reply = await pinger.SendPingAsync(endpoint, 1500);
                PingMilliseconds = reply.Status == IPStatus.Success
                    ? reply.RoundtripTime : null;
            } catch { PingMilliseconds = null; }
            var response = await ServiceClient.SendAsync(new(
                "connect", profile, Identity(Session.Email).PrivateKey));
            // A refusal from the service, like any other exception here, sets an Error status with
            // connect_failed and is rethrown.
            if (!response.Ok) throw new InvalidOperationException();
            Status = response.Status; ServiceAvailable = true;
        } catch {
            Status = new(TunnelState.Error, 0, 0, 0, "connect_failed");
            throw;
        } finally { operation.Release(); Changed?.Invoke(); }
    }

    public async Task DisconnectAsync()
    {
        await operation.WaitAsync();
        try {
            var response = await ServiceClient.SendAsync(
                new("disconnect", null, null));
            if (!response.Ok) throw new InvalidOperationException();
            Status = response.Status;
        } finally { operation.Release(); Changed?.Invoke(); }
    }

    public async Task SelectServerAsync(string name)
    {
        // Only these three server names are accepted.
        if (name is not ("VPN-RZ-BEST" or "VPN-RZ-RU-AUTO"
            or "VPN-RZ-NL-1")) throw new ArgumentException();
        // Read before the preference changes, so an active or pending tunnel reconnects with the
        // new server's profile.
        bool shouldReconnect = Status.State is TunnelState.Connecting
            or TunnelState.Connected or TunnelState.Reconnecting;
        Preferences = Preferences with { Server = name };
        Preferences.Save();
        PingMilliseconds = null;
        if (shouldReconnect) await ConnectAsync();
        Changed?.Invoke();
    }

    public async Task LogoutAsync()
    {
        // A failed disconnect does not stop logout. A failed backend logout propagates, but the
        // finally block clears the local session either way.
        try { await DisconnectAsync(); }
        catch { LastDiagnostic = "disconnect_unavailable"; }
        try { await api.LogoutAsync(); }
        finally {
            store.ClearAppSession();
            Session = null; Account = Plans = Devices = default;
            api.SetSession(null); AccountRevision++; Changed?.Invoke();
        }
    }
    public void Dispose()
    {
        api.Dispose(); operation.Dispose();
    }
}

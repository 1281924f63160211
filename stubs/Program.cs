// Stand-in for the VPN-RZ backend and its download server, which can't be had here. It serves the
// contract the client calls (../shared/API.md) from memory on 127.0.0.1: accounts, e-mail codes
// (printed on this console instead of mailed), sessions, devices with the free limit of one, the
// servers, the plans with payments off (there is no billing: nobody becomes premium), tunnel
// profiles (no VPN gateway runs behind them), the signed update manifest with its installer and
// the version check against that manifest.
// Settings: --urls (default http://127.0.0.1:5080), --endpoint for the profiles' endpoint
// (default 127.0.0.1:51820), --installer FILE and --installer-version (default 1.0.9).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var backend = new Backend(builder.Configuration["endpoint"] ?? "127.0.0.1:51820");
var downloads = new Downloads(builder.Configuration["installer"], builder.Configuration["installer-version"] ?? "1.0.9");

var api = app.MapGroup("/api/v1");
api.MapPost("auth/login", (LoginRequest request) => backend.Login(request));
api.MapPost("auth/verification/start", (VerificationStart request) => backend.StartVerification(request));
api.MapPost("auth/verification/confirm", (VerificationConfirm request) => backend.ConfirmVerification(request));
api.MapPost("auth/register-verified", (RegisterRequest request) => backend.Register(request));
api.MapPost("auth/password-reset/start", (ResetStart request) => backend.StartReset(request));
api.MapPost("auth/password-reset/complete", (ResetComplete request) => backend.CompleteReset(request));
api.MapPost("auth/logout", (HttpContext context) => backend.Signed(context, backend.Logout));
api.MapGet("me", (HttpContext context) => backend.Signed(context, backend.Me));
api.MapGet("servers", (HttpContext context) => backend.Signed(context, _ => Backend.Servers.Select(name => new { name, available = true })));
api.MapGet("devices", (HttpContext context) => backend.Signed(context, backend.Devices));
api.MapDelete("devices/{id}", (HttpContext context, string id) => backend.Signed(context, session => backend.RemoveDevice(session, id)));
api.MapGet("subscription/plans", (HttpContext context) => backend.Signed(context, _ => new { plans = new[] { new { id = "premium", device_limit = 5 } }, payments_enabled = false }));
api.MapGet("vpn/profile", (HttpContext context, string server_name) => backend.Signed(context, session => backend.Profile(session, server_name)));
api.MapGet("app/version", (string? current_version) => downloads.Check(current_version));
app.MapGet("/downloads/windows/windows-release.json", (HttpRequest request) => downloads.Manifest($"{request.Scheme}://{request.Host}/downloads/windows/"));
app.MapGet("/downloads/windows/{file}", (string file) => downloads.Installer(file));
app.Run();

record LoginRequest(string Email, string Password, string ClientPublicKey, string ClientPlatform, string ClientName, string? ReplacementId);
record VerificationStart(string Channel, string Email);
record VerificationConfirm(string Challenge, string Code);
record RegisterRequest(string Channel, string Email, string Challenge, string Password, string ClientPublicKey, string ClientPlatform, string ClientName);
record ResetStart(string Email);
record ResetComplete(string Email, string Challenge, string Code, string Password);

sealed class Account(string email)
{
    public string Email { get; } = email;
    public List<Device> Devices { get; } = [];
    byte[] salt = [], hash = [];
    public void SetPassword(string password) { salt = RandomNumberGenerator.GetBytes(16); hash = Hash(password, salt); }
    public bool Matches(string password) => CryptographicOperations.FixedTimeEquals(hash, Hash(password ?? "", salt));
    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

sealed record Device(string Id, string Name, string Platform, string PublicKey, string Address, string PresharedKey, DateTimeOffset CreatedAt)
{
    public DateTimeOffset LastActivityAt { get; set; } = CreatedAt;
}

sealed record Session(string Token, Account Account, Device Device);

sealed record Challenge(string Purpose, string Email, string Code, DateTimeOffset ExpiresAt)
{
    public bool Confirmed { get; set; }
}

sealed class Backend(string endpoint)
{
    public static readonly string[] Servers = ["VPN-RZ-BEST", "VPN-RZ-RU-AUTO", "VPN-RZ-NL-1"];
    const int FreeDeviceLimit = 1;
    readonly Lock gate = new();
    readonly Dictionary<string, Account> accounts = [];
    readonly Dictionary<string, Session> sessions = [];
    readonly Dictionary<string, Challenge> challenges = [];
    /// <summary>The server's tunnel key, made at start; no gateway holds its private half.</summary>
    readonly string serverKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    int nextAddress = 2;

    static IResult Error(int status, object detail) => Results.Json(new { detail }, statusCode: status);
    static string Normal(string? email) => (email ?? "").Trim().ToLowerInvariant();
    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public IResult Login(LoginRequest request)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(Normal(request.Email), out var account) || !account.Matches(request.Password)) return Error(401, "invalid_credentials");
            var device = account.Devices.Find(item => item.PublicKey == request.ClientPublicKey);
            if (device is null)
            {
                if (!ValidKey(request.ClientPublicKey)) return Error(400, "invalid_public_key");
                if (request.ReplacementId is { Length: > 0 } id)
                {
                    if (account.Devices.Find(item => item.Id == id) is not { } replaced) return Error(404, "unknown_device");
                    Remove(account, replaced);
                }
                else if (account.Devices.Count >= FreeDeviceLimit)
                    return Error(409, new { code = "device_limit", devices = account.Devices.Select(item => new { id = item.Id, name = item.Name, platform = item.Platform }) });
                device = Add(account, request.ClientPublicKey, request.ClientName, request.ClientPlatform);
            }
            return Results.Json(new { access_token = Open(account, device) });
        }
    }

    public IResult StartVerification(VerificationStart request)
    {
        if (request.Channel != "email" || !Normal(request.Email).Contains('@')) return Error(400, "invalid_email");
        return Results.Json(new { challenge = Issue("register", Normal(request.Email), true) });
    }

    public IResult ConfirmVerification(VerificationConfirm request)
    {
        lock (gate)
        {
            if (Find(request.Challenge, "register", null, request.Code) is not { } challenge) return Error(400, "invalid_code");
            challenge.Confirmed = true;
            return Results.Json(new { });
        }
    }

    public IResult Register(RegisterRequest request)
    {
        lock (gate)
        {
            var email = Normal(request.Email);
            if (request.Channel != "email" || Find(request.Challenge, "register", email, null) is not { Confirmed: true }) return Error(400, "unverified_email");
            if (accounts.ContainsKey(email)) return Error(409, new { code = "email_taken" });
            if (!ValidKey(request.ClientPublicKey) || string.IsNullOrEmpty(request.Password)) return Error(400, "invalid_request");
            challenges.Remove(request.Challenge);
            var account = accounts[email] = new Account(email);
            account.SetPassword(request.Password);
            return Results.Json(new { access_token = Open(account, Add(account, request.ClientPublicKey, request.ClientName, request.ClientPlatform)) });
        }
    }

    /// <summary>An unknown address gets a challenge too, but no code is sent for it.</summary>
    public IResult StartReset(ResetStart request)
    {
        var email = Normal(request.Email);
        bool known;
        lock (gate) known = accounts.ContainsKey(email);
        return Results.Json(new { challenge = Issue("reset", email, known) });
    }

    public IResult CompleteReset(ResetComplete request)
    {
        lock (gate)
        {
            var email = Normal(request.Email);
            if (Find(request.Challenge, "reset", email, request.Code) is null || !accounts.TryGetValue(email, out var account) || string.IsNullOrEmpty(request.Password)) return Error(400, "invalid_code");
            challenges.Remove(request.Challenge);
            account.SetPassword(request.Password);
            return Results.Json(new { });
        }
    }

    public IResult Signed(HttpContext context, Func<Session, object> reply)
    {
        lock (gate)
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.TryGetValue(header[7..], out var session)) return Error(401, "not_authenticated");
            session.Device.LastActivityAt = DateTimeOffset.UtcNow;
            var result = reply(session);
            return result as IResult ?? Results.Json(result);
        }
    }

    public object Logout(Session session) { sessions.Remove(session.Token); return new { }; }

    public object Me(Session session) => new
    {
        email = session.Account.Email,
        subscription = new { plan = "free", lifetime = false, expires_at = (string?)null },
        devices = new { active = session.Account.Devices.Count, limit = FreeDeviceLimit },
    };

    public object Devices(Session session) => session.Account.Devices.Select(item => new
    {
        id = item.Id, name = item.Name, platform = item.Platform, current = item == session.Device,
        last_activity_at = item.LastActivityAt, created_at = item.CreatedAt,
    });

    public object RemoveDevice(Session session, string id)
    {
        if (session.Account.Devices.Find(item => item.Id == id) is not { } device) return Error(404, "unknown_device");
        Remove(session.Account, device);
        return new { current_device_removed = device == session.Device };
    }

    public object Profile(Session session, string server)
    {
        if (!Servers.Contains(server)) return Error(400, "unknown_server");
        var device = session.Device;
        return new { address = device.Address, dns = new[] { "10.66.0.1" }, public_key = serverKey, preshared_key = device.PresharedKey, endpoint, allowed_ips = new[] { "0.0.0.0/0", "::/0" } };
    }

    static bool ValidKey(string? key) => Convert.TryFromBase64String(key ?? "", new byte[33], out var written) && written == 32;

    /// <summary>Each device gets the next address of 10.66.0.0/16 and its own preshared key.</summary>
    Device Add(Account account, string publicKey, string? name, string? platform)
    {
        var number = nextAddress++;
        var device = new Device(Guid.NewGuid().ToString(), string.IsNullOrWhiteSpace(name) ? "Устройство" : name, platform ?? "windows", publicKey, $"10.66.{number / 256}.{number % 256}/32", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow);
        account.Devices.Add(device);
        return device;
    }

    /// <summary>Removing a device ends every session opened with it.</summary>
    void Remove(Account account, Device device)
    {
        account.Devices.Remove(device);
        foreach (var token in sessions.Values.Where(session => session.Device == device).Select(session => session.Token).ToList()) sessions.Remove(token);
    }

    string Open(Account account, Device device)
    {
        var token = Random(32);
        sessions[token] = new Session(token, account, device);
        return token;
    }

    /// <summary>A six-digit code, valid for 10 minutes; "mailed" by printing it here.</summary>
    string Issue(string purpose, string email, bool mail)
    {
        var id = Random(16);
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        lock (gate) challenges[id] = new Challenge(purpose, email, code, DateTimeOffset.UtcNow.AddMinutes(10));
        if (mail) Console.WriteLine($"mail to {email}: your VPN-RZ code is {code}");
        return id;
    }

    Challenge? Find(string? id, string purpose, string? email, string? code)
    {
        if (id is null || !challenges.TryGetValue(id, out var challenge) || challenge.Purpose != purpose || challenge.ExpiresAt < DateTimeOffset.UtcNow) return null;
        if (email is not null && challenge.Email != email) return null;
        return code is null || CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(challenge.Code)) ? challenge : null;
    }
}

/// <summary>
/// The update manifest, signed with the development key for the installer given at start, and the
/// version check that compares with it; with no installer it names version 1.0.8, so the app sees
/// no update.
/// </summary>
sealed class Downloads(string? installer, string version)
{
    const string FileName = "VPN-RZ-Setup.exe";
    readonly byte[] bytes = installer is null ? [] : File.ReadAllBytes(installer);
    readonly ECDsa key = LoadKey();
    string Named => installer is null ? "1.0.8" : version;

    static ECDsa LoadKey()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "development-update-key.pem")));
        return key;
    }

    public IResult Manifest(string baseUrl)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = Named, url = baseUrl + FileName, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            size = bytes.LongLength, sequence = 9, minimum_supported = "1.0.0",
        });
        return Results.Json(new { key_id = "development-2026", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)) });
    }

    public IResult Check(string? current) => Version.TryParse(current, out var running)
        ? Results.Json(new { version = Named, update_available = Version.Parse(Named) > running })
        : Results.Json(new { detail = "invalid_version" }, statusCode: 400);

    public IResult Installer(string file) => installer is not null && file == FileName
        ? Results.Bytes(bytes, "application/octet-stream")
        : Results.Json(new { detail = "not_found" }, statusCode: 404);
}

/*
 * Wraps the service's JSON API for the Windows client. Each public call builds a path relative to
 * api/v1/ and, where needed, an anonymous object body sent as JSON, then goes through SendAsync,
 * which returns the parsed response root or throws VpnApiException on a non-success status.
 * Session state is the bearer header on the shared HttpClient: SetSession installs it, and
 * LogoutAsync clears it even when the logout request fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace WELVITIA.Core;
public sealed class VpnApi : IDisposable {
 /// <summary>
 /// Web defaults give camelCase names and case-insensitive property matching; these options are
 /// used only to bind the profile response to TunnelProfile.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// The service's base address: the environment variable VPNRZ_SERVICE where it is set (such as
 /// http://127.0.0.1:5080/), else the production host.
 /// </summary>
 internal static Uri Service=>new(Environment.GetEnvironmentVariable("VPNRZ_SERVICE") is {Length:>0} service?service:"https://service.example/");
 /// <summary>
 /// Redirects are not followed, so a 3xx answer reaches SendAsync as a non-success status. The base
 /// address ends in a slash, so a relative path such as "me" resolves to api/v1/me instead of
 /// replacing the last segment. Service is read once, when the instance is constructed.
 /// </summary>
 private readonly HttpClient http=new(new HttpClientHandler(){AllowAutoRedirect=false}){BaseAddress=new Uri(Service,"api/v1/"),Timeout=TimeSpan.FromSeconds(25)};
 /// <summary>
 /// A null or empty token removes the header, so later requests go out without authorization.
 /// </summary>
 public void SetSession(string token)=>http.DefaultRequestHeaders.Authorization=string.IsNullOrEmpty(token)?null:new AuthenticationHeaderValue("Bearer",token);
 /// <summary>
 /// When replacementId is omitted, replacement_id is sent as JSON null.
 /// </summary>
 public async Task<JsonElement> LoginAsync(string email,string password,string publicKey,string replacementId=null,CancellationToken cancellation=default)=>await SendAsync(HttpMethod.Post,"auth/login",new{email,password,client_public_key=publicKey,client_platform="windows",client_name=Environment.MachineName,replacement_id=replacementId},cancellation);
 /// <summary>
 /// The server name is escaped so that spaces or ampersands stay inside one query value. A body
 /// that deserializes to null surfaces as InvalidDataException.
 /// </summary>
 public async Task<TunnelProfile> ProfileAsync(string serverName,CancellationToken cancellation=default)=>JsonSerializer.Deserialize<TunnelProfile>(await SendAsync(HttpMethod.Get,"vpn/profile?server_name="+Uri.EscapeDataString(serverName),null,cancellation),Json)??throw new InvalidDataException("Missing profile");
 public Task<JsonElement> MeAsync(CancellationToken cancellation=default)=>SendAsync(HttpMethod.Get,"me",null,cancellation);
 public Task<JsonElement> ServersAsync(CancellationToken cancellation=default)=>SendAsync(HttpMethod.Get,"servers",null,cancellation);
 public Task<JsonElement> DevicesAsync(CancellationToken cancellation=default)=>SendAsync(HttpMethod.Get,"devices",null,cancellation);
 /// <summary>
 /// Escaping keeps an id containing a slash inside a single path segment.
 /// </summary>
 public Task<JsonElement> RemoveDeviceAsync(string id,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Delete,"devices/"+Uri.EscapeDataString(id),null,cancellation);
 public Task<JsonElement> PlansAsync(CancellationToken cancellation=default)=>SendAsync(HttpMethod.Get,"subscription/plans",null,cancellation);
 public Task<JsonElement> VersionAsync(string version,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Get,"app/version?platform=windows&current_version="+Uri.EscapeDataString(version),null,cancellation);
 public Task<JsonElement> StartVerificationAsync(string email,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Post,"auth/verification/start",new{channel="email",email},cancellation);
 public Task<JsonElement> ConfirmVerificationAsync(string challenge,string code,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Post,"auth/verification/confirm",new{challenge,code},cancellation);
 public Task<JsonElement> RegisterVerifiedAsync(string email,string password,string challenge,string publicKey,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Post,"auth/register-verified",new{channel="email",email,challenge,password,client_public_key=publicKey,client_platform="windows",client_name=Environment.MachineName},cancellation);
 public Task<JsonElement> StartPasswordResetAsync(string email,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Post,"auth/password-reset/start",new{email},cancellation);
 public Task<JsonElement> CompletePasswordResetAsync(string email,string challenge,string code,string password,CancellationToken cancellation=default)=>SendAsync(HttpMethod.Post,"auth/password-reset/complete",new{email,challenge,code,password},cancellation);
 /// <summary>
 /// The request sends an empty object body. The finally block clears the header whether the call
 /// succeeds, fails or is cancelled, so the client is signed out locally and any exception still
 /// propagates.
 /// </summary>
 public async Task LogoutAsync(CancellationToken cancellation=default){try{await SendAsync(HttpMethod.Post,"auth/logout",new{},cancellation);}finally{http.DefaultRequestHeaders.Authorization=null;}}
 /// <summary>
 /// The body is parsed before the status check so that an error's "detail" property can be
 /// extracted. A body that is not JSON, including an empty one, makes Parse throw JsonException
 /// rather than VpnApiException. Both returned elements are cloned because the JsonDocument is
 /// disposed when the method returns.
 /// </summary>
 private async Task<JsonElement> SendAsync(HttpMethod method,string path,object body,CancellationToken cancellation){using var request=new HttpRequestMessage(method,path);if(body!=null)request.Content=JsonContent.Create(body);using var response=await http.SendAsync(request,cancellation);using var parsed=JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));if(!response.IsSuccessStatusCode)throw new VpnApiException(response.StatusCode,parsed.RootElement.TryGetProperty("detail",out var detail)?detail.Clone():default);return parsed.RootElement.Clone();}
 public void Dispose()=>http.Dispose();
}
/// <summary>
/// Detail has ValueKind Undefined when the error body had no "detail" property. Because it is a
/// clone, it stays readable after the response is gone.
/// </summary>
public sealed class VpnApiException(HttpStatusCode status,JsonElement detail):Exception("VPN API request failed"){public HttpStatusCode StatusCode{get;} = status; public JsonElement Detail{get;} = detail;}

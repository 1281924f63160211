using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;
namespace WELVITIA.Core;
/// <summary>
/// The server's tunnel settings for one device, named as the API sends them so that the same JSON
/// round-trips through the API, the control pipe and the broker's strict parse.
/// </summary>
public sealed record TunnelProfile([property:JsonPropertyName("address")] string Address,[property:JsonPropertyName("dns")] string[] Dns,[property:JsonPropertyName("public_key")] string PublicKey,[property:JsonPropertyName("endpoint")] string Endpoint,[property:JsonPropertyName("allowed_ips")] string[] AllowedIps,[property:JsonPropertyName("preshared_key")] string? PresharedKey=null){
 /// <summary>
 /// Every value is checked before any text is built, and a refusal is an ArgumentException, which
 /// the broker reports as invalid_profile; no line break can reach the config.
 /// </summary>
 public string BuildConfig(string privateKey){
  string[] values=[privateKey,Address,PublicKey,Endpoint,PresharedKey??"",..Dns??throw new ArgumentException("Missing DNS"),..AllowedIps??throw new ArgumentException("Missing allowed IPs")];
  if(values.Any(value=>value is null||value.IndexOfAny(['\r','\n','\0'])>=0))throw new ArgumentException("Invalid profile value");
  Key(privateKey);Key(PublicKey);if(PresharedKey is not null)Key(PresharedKey);
  if(!Cidr(Address,true))throw new ArgumentException("Invalid address");
  if(Dns.Any(dns=>!Ip(dns,false)))throw new ArgumentException("Invalid DNS");
  if(AllowedIps.Any(range=>!Cidr(range,false)))throw new ArgumentException("Invalid allowed IPs");
  var split=Endpoint.LastIndexOf(':');var host=split>0?Endpoint[..split].Trim('[',']'):"";
  if(split<=0||Uri.CheckHostName(host)==UriHostNameType.Unknown||!int.TryParse(Endpoint[(split+1)..],System.Globalization.NumberStyles.None,null,out var port)||port is<1 or>65535)throw new ArgumentException("Invalid endpoint");
  var config=new StringBuilder().Append("[Interface]\nPrivateKey = ").Append(privateKey).Append("\nAddress = ").Append(Address).Append("\nDNS = ").Append(string.Join(", ",Dns)).Append("\n\n[Peer]\nPublicKey = ").Append(PublicKey).Append('\n');
  if(PresharedKey is not null)config.Append("PresharedKey = ").Append(PresharedKey).Append('\n');
  return config.Append("AllowedIPs = ").Append(string.Join(", ",AllowedIps)).Append("\nEndpoint = ").Append(Endpoint).Append('\n').ToString();
 }
 private static void Key(string value){var bytes=new byte[33];if(!Convert.TryFromBase64String(value,bytes,out var written)||written!=32||value.Length!=44)throw new ArgumentException("Invalid key");}
 /// <summary>
 /// Only the canonical text form counts, so shorthand such as "10.1" is not read as 10.0.0.1.
 /// </summary>
 private static bool Ip(string value,bool v4Only)=>IPAddress.TryParse(value,out var ip)&&string.Equals(ip.ToString(),value,StringComparison.OrdinalIgnoreCase)&&(!v4Only||ip.AddressFamily==AddressFamily.InterNetwork);
 private static bool Cidr(string value,bool v4Only){var parts=value.Split('/');return parts.Length==2&&Ip(parts[0],v4Only)&&int.TryParse(parts[1],System.Globalization.NumberStyles.None,null,out var prefix)&&prefix<=(IPAddress.Parse(parts[0]).AddressFamily==AddressFamily.InterNetwork?32:128);}
}

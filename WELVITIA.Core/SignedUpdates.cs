using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace WELVITIA.Core;
/// <summary>
/// Reads the signed release envelope {key_id, payload, signature}: payload is base64 of the release
/// JSON and signature an ECDSA P-256 / SHA-256 signature over the payload bytes by a trusted key.
/// </summary>
public static class SignedUpdates{
 private static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower};
 /// <summary>
 /// The keys the app trusts, from UpdateKeys.json inside this assembly; a release build puts its
 /// own public key there.
 /// </summary>
 public static IReadOnlyDictionary<string,UpdatePublicKey> EmbeddedKeys(){
  using var stream=typeof(SignedUpdates).Assembly.GetManifestResourceStream("WELVITIA.Core.UpdateKeys.json")??throw new InvalidDataException("Missing update keys");
  return (JsonSerializer.Deserialize<UpdatePublicKey[]>(stream,Json)??[]).ToDictionary(key=>key.Id);
 }
 /// <summary>
 /// Any fault, from an unknown key or a bad signature to a sequence outside the key's range or a
 /// malformed envelope or payload, throws InvalidDataException. SignedEnvelope carries the
 /// envelope, so verifying it again gives an equal record.
 /// </summary>
 public static WindowsRelease Verify(string envelope,IReadOnlyDictionary<string,UpdatePublicKey>? trustedKeys=null){
  try{
   using var document=StrictJson.Parse(envelope);var root=document.RootElement;
   var id=root.GetProperty("key_id").GetString()??"";
   if(!(trustedKeys??EmbeddedKeys()).TryGetValue(id,out var key))throw new InvalidDataException("Unknown update key");
   var payload=Convert.FromBase64String(root.GetProperty("payload").GetString()??"");
   using var ecdsa=ECDsa.Create();ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.Spki),out _);
   if(!ecdsa.VerifyData(payload,Convert.FromBase64String(root.GetProperty("signature").GetString()??""),HashAlgorithmName.SHA256))throw new InvalidDataException("Invalid update signature");
   var text=Encoding.UTF8.GetString(payload);StrictJson.Parse(text).Dispose();
   var release=JsonSerializer.Deserialize<WindowsRelease>(text,Json)??throw new InvalidDataException("Missing release");
   if(release.Sequence<key.MinimumSequence||release.Sequence>key.MaximumSequence)throw new InvalidDataException("Release sequence outside the key's range");
   if(!System.Version.TryParse(release.Version,out _)||!Uri.IsWellFormedUriString(release.Url,UriKind.Absolute)||release.Sha256?.Length!=64||release.Size<0)throw new InvalidDataException("Invalid release");
   _=Convert.FromHexString(release.Sha256);
   return release with{SignedEnvelope=envelope};
  }
  catch(Exception error) when(error is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException or ArgumentException){throw new InvalidDataException("Malformed update envelope",error);}
 }
}

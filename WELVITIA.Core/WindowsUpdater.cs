/*
 * Checks for, downloads and starts signed Windows installer releases. CheckAsync fetches a
 * size-capped manifest and passes it through VerifyPolicy, which verifies the signature against
 * the trusted keys and rejects sequences below the stored floor. DownloadAsync re-verifies the
 * release, streams the installer into a fresh folder while hashing it, then keeps it open as a
 * read-only lease. LaunchVerifiedInstaller accepts only that path and rehashes the leased file.
 * Because the lease and path are instance state, the download and the launch must happen on the
 * same instance, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace WELVITIA.Core;
/// <summary>
/// Record equality compares all seven members, so comparing against a freshly verified envelope
/// detects any field that differs.
/// </summary>
public sealed record WindowsRelease(string Version,string Url,string Sha256,long Size,string? SignedEnvelope=null,long Sequence=0,string? MinimumSupported=null){
 /// <summary>
 /// Uses the single-argument Verify, without the rollback floor that VerifyPolicy adds.
 /// </summary>
 public static WindowsRelease Parse(string json)=>SignedUpdates.Verify(json);
 /// <summary>
 /// System.Version compares part by part, so 1.0.10 is newer than 1.0.9. A string that is not two
 /// to four numeric parts throws.
 /// </summary>
 public bool IsNewerThan(string current)=>new Version(Version)>new Version(current);}
public sealed class WindowsUpdater:IDisposable{
 public static string ManifestUrl=>new Uri(VpnApi.Service,"downloads/windows/windows-release.json").ToString();
 /// <summary>
 /// verifiedPath and downloadLease are set only at the end of a successful DownloadAsync. The lease
 /// shares read access only, so while it is open other handles can neither write to the file nor
 /// delete it.
 /// </summary>
 private readonly HttpClient http;private readonly IReadOnlyDictionary<string,UpdatePublicKey> trustedKeys;private readonly string currentVersion;private readonly Func<long> readSequence;private readonly Action<long> saveSequence;private string? verifiedPath;private FileStream? downloadLease;
 /// <summary>
 /// Without callbacks, the stored sequence reads as 8 and saves are discarded, so the floor stays
 /// at 8. The ten-minute timeout is for installer downloads; CheckAsync applies its own ten-second
 /// limit.
 /// </summary>
 public WindowsUpdater(HttpMessageHandler? handler=null,string currentVersion="1.0.8",Func<long>? readSequence=null,Action<long>? saveSequence=null,IReadOnlyDictionary<string,UpdatePublicKey>? trustedKeys=null){this.trustedKeys=trustedKeys??SignedUpdates.EmbeddedKeys();this.currentVersion=currentVersion;this.readSequence=readSequence??(()=>8);this.saveSequence=saveSequence??(_=>{});http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false});http.Timeout=TimeSpan.FromMinutes(10);}
 public async Task<WindowsRelease> CheckAsync(CancellationToken cancellation=default){
  using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
  // The request ends on caller cancellation or after ten seconds, whichever comes first.
  linked.CancelAfter(TimeSpan.FromSeconds(10));
  using var response=await http.GetAsync(ManifestUrl,HttpCompletionOption.ResponseHeadersRead,linked.Token);
  response.EnsureSuccessStatusCode();
  // The header check rejects early when a length is advertised. The loop below enforces the same
  // 65536-byte cap when the length is missing or understated.
  if(response.Content.Headers.ContentLength>65536)throw new InvalidDataException("Manifest too large");
  using var stream=await response.Content.ReadAsStreamAsync(linked.Token);
  using var bytes=new MemoryStream();var buffer=new byte[4096];int read;
  while((read=await stream.ReadAsync(buffer,linked.Token))!=0){if(bytes.Length+read>65536)throw new InvalidDataException("Manifest too large");bytes.Write(buffer,0,read);}
  var release=VerifyPolicy(System.Text.Encoding.UTF8.GetString(bytes.ToArray()));
  // Only a newer release raises the stored floor that later VerifyPolicy calls compare against.
  if(release.IsNewerThan(currentVersion))saveSequence(release.Sequence);
  return release;
 }
 public async Task<string> DownloadAsync(WindowsRelease release,IProgress<double>? progress=null,CancellationToken cancellation=default){
  if(release.SignedEnvelope is null)throw new InvalidDataException("Unsigned installer");
  // Re-verifying the stored envelope and comparing by record equality rejects a release whose
  // fields changed after verification, and it re-applies the rollback floor.
  if(VerifyPolicy(release.SignedEnvelope)!=release||!release.IsNewerThan(currentVersion))throw new InvalidDataException("Changed release or downgrade");
  // Dropping the earlier lease first means a failed download cannot leave an older installer
  // launchable.
  downloadLease?.Dispose();downloadLease=null;verifiedPath=null;
  // Each download gets a new random folder. The reparse check runs before and after creation and
  // covers every ancestor directory.
  var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VPN-RZ","updates",Guid.NewGuid().ToString("N"));RequireNoReparse(folder);Directory.CreateDirectory(folder);RequireNoReparse(folder);
  var partial=Path.Combine(folder,"installer.partial");
  var installer=Path.Combine(folder,"VPN-RZ-Setup.exe");
  // On any failure in this block, the lease and path are cleared and the whole folder is deleted
  // before the exception is rethrown.
  try{
   using var response=await http.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead,cancellation);response.EnsureSuccessStatusCode();
   if(response.Content.Headers.ContentLength is {} advertised&&advertised!=release.Size)throw new InvalidDataException("Installer size mismatch");
   using var input=await response.Content.ReadAsStreamAsync(cancellation);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
   await using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
   var buffer=new byte[81920];long total=0;int read;
   // Progress is a percentage of the signed size: with Size 2,000,000 and 500,000 bytes read, it
   // reports 25.
   while((read=await input.ReadAsync(buffer,cancellation))!=0){total+=read;if(total>release.Size)throw new InvalidDataException("Installer size mismatch");hash.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),cancellation);progress?.Report(100d*total/release.Size);}
   // Both the size and the hash must match. A malformed hex hash makes FromHexString throw
   // FormatException.
   if(total!=release.Size||!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(),Convert.FromHexString(release.Sha256)))throw new InvalidDataException("Installer integrity mismatch");
   await output.FlushAsync(cancellation);}
   // The rename happens only after verification and after the stream has closed, so the final name
   // never holds unchecked bytes.
   File.Move(partial,installer);
   downloadLease=new FileStream(installer,FileMode.Open,FileAccess.Read,FileShare.Read);
   // The hash is taken through the lease, which confirms that the bytes did not change between
   // closing the write stream and opening the lease.
   if(!CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(downloadLease,cancellation),Convert.FromHexString(release.Sha256)))throw new InvalidDataException("Installer changed before elevation");
   VerifyPolicy(release.SignedEnvelope);verifiedPath=installer;return installer;
  }catch{downloadLease?.Dispose();downloadLease=null;verifiedPath=null;RequireNoReparse(folder);Directory.Delete(folder,true);throw;}
 }
 /// <summary>
 /// The floor is the larger of 8 and the stored value. For example, with 12 stored, sequence 11 is
 /// rejected while 12 passes.
 /// </summary>
 private WindowsRelease VerifyPolicy(string envelope){var release=SignedUpdates.Verify(envelope,trustedKeys);if(release.Sequence<Math.Max(8,readSequence()))throw new InvalidDataException("Release rollback");return release;}
 public void Dispose(){downloadLease?.Dispose();http.Dispose();}
 public Process LaunchVerifiedInstaller(WindowsRelease release,string path){
  // The path must be exactly the one DownloadAsync returned on this instance, and the release must
  // still verify and still be newer.
  if(release.SignedEnvelope is null||downloadLease is null||verifiedPath!=path||VerifyPolicy(release.SignedEnvelope)!=release||!release.IsNewerThan(currentVersion))throw new InvalidDataException("Installer is not authenticated");
  // The position is reset because hashing during the download left the lease at the end of the
  // file.
  downloadLease.Position=0;if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(downloadLease),Convert.FromHexString(release.Sha256)))throw new InvalidDataException("Installer changed");
  var info=new ProcessStartInfo(path){UseShellExecute=true};info.Arguments="/SILENT /SUPPRESSMSGBOXES /NORESTART /VPNRZUPDATE";
  return Process.Start(info)??throw new InvalidOperationException("Installer launch failed");
 }
 /// <summary>
 /// Walks from the full path up to the root and throws on any existing reparse point. Components
 /// that do not exist yet are skipped, which lets the check run before the folder is created.
 /// </summary>
 private static void RequireNoReparse(string path){
  var current=Path.GetFullPath(path);
  while(current is not null){
   try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Unsafe update directory");}
   catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
   current=Path.GetDirectoryName(current);
  }
 }
}

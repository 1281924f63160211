/*
 * Persists per-user and machine-wide client state. UserStore keeps DPAPI-protected CurrentUser
 * files in a per-user directory, with hashed per-account subdirectories. MachineStore keeps the
 * tunnel config under LocalMachine protection, plus plain owner and connection files, in program
 * data. SafeStorage supplies reparse-point checks, ACL setup and temp-file-then-rename writes for
 * both stores.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace WELVITIA.Tunnel;

/// <summary>
/// PublicKey and PrivateKey hold the Base64 strings produced by NativeRuntime.GenerateKeys.
/// </summary>
public sealed record DeviceIdentity(string Id,string PublicKey,string PrivateKey);
public sealed record AppSession(string Email,string Token);
public sealed record ConnectionInfo(string Address,long ConnectedSinceUnix=0);

public sealed class UserStore
{
    /// <summary>
    /// This entropy differs from MachineStore's, so a blob protected by one store cannot be
    /// unprotected with the other's entropy.
    /// </summary>
    private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("VPN-RZ Windows user v1");
    private readonly string root;
    /// <summary>
    /// Every construction re-applies the user directory ACL; the default root is under local
    /// application data.
    /// </summary>
    public UserStore(string? directory=null){root=directory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VPN-RZ");SafeStorage.PrepareUserDirectory(root);}
    public DeviceIdentity GetOrCreateIdentity()
    {
        // A Local named mutex keyed by the user's SID serializes identity creation across this
        // user's processes, so two processes cannot each generate a key pair.
        using var mutex=new Mutex(false,@"Local\WELVITIA-Identity-"+WindowsIdentity.GetCurrent().User!.Value);
        // If the 10-second wait times out, it throws before any file is read or written.
        if(!mutex.WaitOne(TimeSpan.FromSeconds(10))) throw new TimeoutException();
        try
        {
            var raw=Read("identity");
            // An existing identity is returned unchanged; JSON that deserializes to null throws.
            if(raw is not null) return JsonSerializer.Deserialize<DeviceIdentity>(raw)??throw new InvalidDataException("Invalid identity");
            var keys=NativeRuntime.GenerateKeys();
            var identity=new DeviceIdentity(Guid.NewGuid().ToString(),keys.PublicKey,keys.PrivateKey);
            Write("identity",JsonSerializer.Serialize(identity));return identity;
        }
        finally{mutex.ReleaseMutex();}
    }
    public string? ReadSession()=>Read("session");
    public void SaveSession(string token)=>Write("session",token);
    /// <summary>
    /// File.Delete does nothing when the file is missing.
    /// </summary>
    public void ClearSession()=>File.Delete(Path.Combine(root,"session.dpapi"));
    public UserStore ForAccount(string email)
    {
        var normalized=email.Trim().ToLowerInvariant();if(normalized.Length is<5 or>254||!normalized.Contains('@')) throw new ArgumentException("Invalid account");
        // The subdirectory name is the 64 uppercase hex characters of the SHA-256 hash, so casing
        // variants share one directory; the new store's constructor prepares it.
        var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));return new(Path.Combine(root,"accounts",hash));
    }
    /// <summary>
    /// Returns null when the file is missing, and also when the stored JSON is the literal null.
    /// </summary>
    public AppSession? ReadAppSession()=>Read("app_session") is {} raw?JsonSerializer.Deserialize<AppSession>(raw):null;
    public void SaveAppSession(AppSession session)=>Write("app_session",JsonSerializer.Serialize(session));
    public void ClearAppSession()=>File.Delete(Path.Combine(root,"app_session.dpapi"));
    public long ReadUpdateSequence()
    {
        // A missing file yields 8, the lowest accepted value.
        var raw=Read("update_sequence");if(raw is null) return 8;
        // NumberStyles.None rejects signs, whitespace and separators; any stored value below 8
        // throws instead of being reset.
        long value;if(!long.TryParse(raw,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out value)||value<8)throw new InvalidDataException("Invalid update rollback state");
        return value;
    }
    public void SaveUpdateSequence(long value)
    {
        using var mutex=new Mutex(false,@"Local\WELVITIA-Update-"+WindowsIdentity.GetCurrent().User!.Value);
        if(!mutex.WaitOne(TimeSpan.FromSeconds(5)))throw new TimeoutException();
        // The value is only ever raised, because the read and compare happen under the mutex: with
        // 12 stored, saving 10 leaves 12 and saving 15 writes 15. A corrupt stored value makes the
        // save throw too.
        try{if(value>ReadUpdateSequence())Write("update_sequence",value.ToString(System.Globalization.CultureInfo.InvariantCulture));}
        finally{mutex.ReleaseMutex();}
    }
    private string? Read(string name)
    {
        // The reparse check runs before the existence check; a missing file returns null.
        var path=Path.Combine(root,name+".dpapi");SafeStorage.RequireNoReparse(path);if(!File.Exists(path))return null;
        var bytes=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);
        // The decrypted bytes are zeroed once the string has been built.
        try{return Encoding.UTF8.GetString(bytes);}finally{CryptographicOperations.ZeroMemory(bytes);}
    }
    private void Write(string name,string value)
    {
        // The plaintext buffer is zeroed in finally, even if protection or the write throws.
        var bytes=Encoding.UTF8.GetBytes(value);
        try{
            var sealedBytes=ProtectedData.Protect(bytes,Entropy,DataProtectionScope.CurrentUser);
            SafeStorage.AtomicWrite(Path.Combine(root,name+".dpapi"),sealedBytes);
        }
        finally{CryptographicOperations.ZeroMemory(bytes);}
    }
}

public static class MachineStore
{
    public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"VPN-RZ");
    public static readonly string ConfigPath=Path.Combine(Root,"tunnel.dpapi");
    public static readonly string OwnerPath=Path.Combine(Root,"owner.sid");
    public static readonly string ConnectionPath=Path.Combine(Root,"connection.json");
    private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("VPN-RZ Windows service v1");
    /// <summary>
    /// Constructing a SecurityIdentifier rejects a malformed SID before the directory is touched;
    /// the SID is then stored as plain UTF-8.
    /// </summary>
    public static void Initialize(string ownerSid){_=new SecurityIdentifier(ownerSid);SafeStorage.PrepareMachineDirectory(Root);SafeStorage.AtomicWrite(OwnerPath,Encoding.UTF8.GetBytes(ownerSid));}
    /// <summary>
    /// LocalMachine scope ties the blob to this computer rather than to a user account.
    /// </summary>
    public static void WriteConfig(string config){var bytes=Encoding.UTF8.GetBytes(config);try{var sealedBytes=ProtectedData.Protect(bytes,Entropy,DataProtectionScope.LocalMachine);SafeStorage.AtomicWrite(ConfigPath,sealedBytes);}finally{CryptographicOperations.ZeroMemory(bytes);}}
    public static string ReadConfig(){SafeStorage.RequireNoReparse(ConfigPath);var bytes=ProtectedData.Unprotect(File.ReadAllBytes(ConfigPath),Entropy,DataProtectionScope.LocalMachine);try{return Encoding.UTF8.GetString(bytes);}finally{CryptographicOperations.ZeroMemory(bytes);}}
    /// <summary>
    /// Returns null when the connection file does not exist.
    /// </summary>
    public static ConnectionInfo? ReadConnection()=>File.Exists(ConnectionPath)?JsonSerializer.Deserialize<ConnectionInfo>(File.ReadAllText(ConnectionPath)):null;
    public static void WriteConnection(ConnectionInfo info)=>SafeStorage.AtomicWrite(ConnectionPath,Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info)));
}

public static class SafeStorage
{
    private static readonly SecurityIdentifier SystemSid=new(WellKnownSidType.LocalSystemSid,null);
    private static readonly SecurityIdentifier AdminSid=new(WellKnownSidType.BuiltinAdministratorsSid,null);
    /// <summary>
    /// Walks from the full path up through each ancestor until GetDirectoryName returns null at the
    /// root, throwing on any reparse point. Missing components are skipped, so a path not yet
    /// created passes. For C:\ProgramData\VPN-RZ\tunnel.dpapi it checks the file, VPN-RZ,
    /// ProgramData and C:\.
    /// </summary>
    public static void RequireNoReparse(string path)
    {
        for(var current=Path.GetFullPath(path);current is not null;current=Path.GetDirectoryName(current))
            try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("Reparse path is not allowed");}
            catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
    }
    public static void RequireInstallRoot(string root)
    {
        var expected=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"VPN-RZ");
        // A trailing separator is trimmed and case is ignored, so "c:\program files\vpn-rz\"
        // matches; any other directory throws.
        if(!string.Equals(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),expected,StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Unsupported installation directory");
        RequireNoReparse(root);
        if(Directory.Exists(root))RequireTree(root);
    }
    /// <summary>
    /// It descends into a child directory only after that child has passed its own reparse check.
    /// </summary>
    public static void RequireTree(string root)
    {
        RequireNoReparse(root);
        foreach(var child in Directory.EnumerateFileSystemEntries(root))
        {RequireNoReparse(child);if(Directory.Exists(child))RequireTree(child);}
    }
    public static void PrepareMachineDirectory(string root)
    {
        RequireNoReparse(root);
        if(Directory.Exists(root))RequireTree(root);
        Directory.CreateDirectory(root);
        // The protection flags block inheritance from the parent and keep no inherited rules; the
        // owner becomes Administrators.
        var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);security.SetOwner(AdminSid);
        // Only SYSTEM and Administrators get full control, inherited by subdirectories and files.
        foreach(var sid in new[]{SystemSid,AdminSid})security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        new DirectoryInfo(root).SetAccessControl(security);
        // Existing entries get explicit ACLs too: subdirectories recursively, files with the same
        // two rules.
        foreach(var child in Directory.EnumerateFileSystemEntries(root))
        {
            if(Directory.Exists(child)){PrepareMachineDirectory(child);continue;}
            var file=new FileSecurity();file.SetAccessRuleProtection(true,false);file.SetOwner(AdminSid);
            foreach(var sid in new[]{SystemSid,AdminSid})file.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,AccessControlType.Allow));
            new FileInfo(child).SetAccessControl(file);
        }
    }
    public static void PrepareUserDirectory(string root)
    {
        // Unlike the machine directory, existing children are left alone; the protected ACL gives
        // full control to the current user, SYSTEM and Administrators.
        RequireNoReparse(root);Directory.CreateDirectory(root);var user=WindowsIdentity.GetCurrent().User!;
        var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);security.SetOwner(user);
        foreach(var sid in new[]{user,SystemSid,AdminSid})security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        new DirectoryInfo(root).SetAccessControl(security);
    }
    public static void AtomicWrite(string path,byte[] bytes)
    {
        RequireNoReparse(path);
        // The temp file sits beside the target with a random name, and CreateNew fails rather than
        // reuse an existing file.
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // WriteThrough plus Flush(true) push the bytes to disk before the rename, and the path is
        // checked again just before Move replaces any existing target. If anything fails before
        // the move, finally deletes the leftover temp file.
        try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(bytes);stream.Flush(true);}RequireNoReparse(path);File.Move(temp,path,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
}

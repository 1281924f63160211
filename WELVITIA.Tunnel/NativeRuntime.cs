/*
 * Loads the native tunnel library from the application directory and exposes two of its exports:
 * WireGuard key pair generation and running a tunnel service. The library handle is created lazily
 * on first use, after the full path is checked for reparse points. InitializeSafeSearch separately
 * sets the process-wide default DLL search directories and throws the Win32 error if that call
 * fails.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace WELVITIA.Tunnel;

public static class NativeRuntime
{
    [DllImport("kernel32", EntryPoint="LoadLibraryExW", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern nint LoadLibraryEx(string path, nint file, uint flags);
    [DllImport("kernel32", EntryPoint="SetDefaultDllDirectories", SetLastError=true)]
    private static extern bool SetDefaultDllDirectories(uint flags);
    public static void InitializeSafeSearch()
    {
        if (!SetDefaultDllDirectories(0xA00)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// The factory runs at most once, and the default Lazy mode caches a thrown exception, so a
    /// failed load rethrows on every later call.
    /// </summary>
    private static readonly Lazy<nint> Library=new(()=>{
        var path=Path.Combine(AppContext.BaseDirectory,"tunnel.dll");
        // The reparse check runs before LoadLibraryEx, so a link on the DLL or on any ancestor
        // directory stops the load.
        SafeStorage.RequireNoReparse(path);
        var module=LoadLibraryEx(path,0,0x900);
        if(module==0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return module;
    });
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GenerateKeysDelegate(nint publicKey,nint privateKey);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool RunDelegate([MarshalAs(UnmanagedType.LPWStr)] string config,[MarshalAs(UnmanagedType.LPWStr)] string name);
    public static (string PublicKey,string PrivateKey) GenerateKeys()
    {
        // The export is looked up and wrapped in a new delegate on every call.
        var generate=Marshal.GetDelegateForFunctionPointer<GenerateKeysDelegate>(NativeLibrary.GetExport(Library.Value,"WireGuardGenerateKeypair"));
        // WireGuard keys are 32 bytes, which Base64 turns into 44-character strings.
        var pub=new byte[32]; var priv=new byte[32];
        // Pinning keeps the garbage collector from moving the arrays while native code writes
        // through their addresses.
        var pubHandle=GCHandle.Alloc(pub,GCHandleType.Pinned);
        var privHandle=GCHandle.Alloc(priv,GCHandleType.Pinned);
        // The finally block zeroes the private byte buffer and frees both handles even if the
        // native call throws.
        try { generate(pubHandle.AddrOfPinnedObject(),privHandle.AddrOfPinnedObject()); return(Convert.ToBase64String(pub),Convert.ToBase64String(priv)); }
        finally { CryptographicOperations.ZeroMemory(priv); pubHandle.Free(); privHandle.Free(); }
    }
    /// <summary>
    /// Both strings are marshalled as UTF-16, and the one-byte native result becomes the returned
    /// bool.
    /// </summary>
    public static bool Run(string config,string name) => Marshal.GetDelegateForFunctionPointer<RunDelegate>(NativeLibrary.GetExport(Library.Value,"WireGuardTunnelService"))(config,name);
}

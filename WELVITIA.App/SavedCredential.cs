using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVITIA.Tunnel;

namespace WELVITIA.App;

/// <summary>
/// The sign-in form's saved email and password, sealed for the current user with DPAPI in the
/// user's VPN-RZ folder, in the manner of UserStore's files.
/// </summary>
public static class SavedCredential
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VPN-RZ Windows credential v1");
    static readonly string FilePath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "VPN-RZ", "credential.dpapi");

    public static (string Email, string Password)? Read()
    {
        SafeStorage.RequireNoReparse(FilePath);
        if (!File.Exists(FilePath)) return null;
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
            DataProtectionScope.CurrentUser);
        try {
            var saved = JsonSerializer.Deserialize<string[]>(bytes);
            return saved is [var email, var password] ? (email, password) : null;
        } finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// With save off nothing is kept, and a credential saved before is deleted.
    /// </summary>
    public static void Write(string email, string password, bool save)
    {
        if (!save) { Delete(); return; }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new[] { email, password });
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            SafeStorage.AtomicWrite(FilePath, ProtectedData.Protect(bytes, Entropy,
                DataProtectionScope.CurrentUser));
        } finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public static void Delete()
    {
        SafeStorage.RequireNoReparse(FilePath);
        File.Delete(FilePath);
    }
}

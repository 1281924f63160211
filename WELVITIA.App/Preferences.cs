using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using WELVITIA.Tunnel;

namespace WELVITIA.App;

/// <summary>
/// The user's settings, a plain JSON file in the user's VPN-RZ folder; defaults when the file is
/// absent or unreadable.
/// </summary>
public sealed record Preferences
{
    public string Theme { get; init; } = "system";
    public bool SavePassword { get; init; }
    public bool AutoConnect { get; init; }
    public bool StartWithWindows { get; init; }
    public bool Notifications { get; init; } = true;
    public string Server { get; init; } = "VPN-RZ-BEST";

    static readonly string FilePath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "VPN-RZ", "preferences.json");

    public static Preferences Load()
    {
        try {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new()
                : new();
        } catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Also applies StartWithWindows: the current user's Run value starts the app in the tray, and
    /// is deleted when the setting is off (Setup --remove deletes the same value).
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        SafeStorage.AtomicWrite(FilePath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this)));
        using var run = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run");
        if (StartWithWindows) {
            run.SetValue("VPN-RZ", "\"" + Path.Combine(
                AppContext.BaseDirectory, "WELVITIA.App.exe") + "\" --tray");
        } else { run.DeleteValue("VPN-RZ", false); }
    }
}

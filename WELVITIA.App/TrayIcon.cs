using System.Runtime.InteropServices;
using WELVITIA.Core;

namespace WELVITIA.App;

/// <summary>
/// The notification-area icon on the main window. Its menu sends the ids that
/// MainWindow.TrayCommand reads: 1 open, 2 connect, 3 disconnect, 4 best server, 5 Russia,
/// 6 Netherlands, 7 exit.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    const uint CallbackMessage = 0x8001, AddIcon = 0, ModifyIcon = 1, DeleteIcon = 2;
    const uint MessageFlag = 1, IconFlag = 2, TipFlag = 4, InfoFlag = 0x10;
    readonly nint window;
    readonly Action<int> command;
    readonly SubclassProcedure procedure;
    readonly nint icon;
    NotifyIconData data;
    TunnelState state = TunnelState.Disconnected;
    string server = "VPN-RZ-BEST";
    bool signedIn;

    /// <summary>
    /// False when the shell refused the icon; the window then closes instead of hiding.
    /// </summary>
    public bool Available { get; }

    public TrayIcon(nint window, Action<int> command)
    {
        this.window = window; this.command = command;
        // The icon file is a placeholder until the real artwork ships; a missing icon still adds
        // an entry.
        icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "VPN-RZ.ico"),
                         1, 0, 0, 0x10 | 0x40);
        data = new NotifyIconData {
            Size = Marshal.SizeOf<NotifyIconData>(), Window = window, Id = 1,
            Flags = MessageFlag | IconFlag | TipFlag, CallbackMessage = CallbackMessage,
            Icon = icon, Tip = "VPN-RZ", Info = "", InfoTitle = "",
        };
        // The delegate is kept in a field so the collector cannot free it while Windows calls it.
        procedure = Procedure;
        Available = SetWindowSubclass(window, procedure, 1, 0)
                    && Shell_NotifyIcon(AddIcon, ref data);
    }

    public static string StateText(TunnelState state) => state switch
    {
        TunnelState.Connected => "Подключено",
        TunnelState.Connecting => "Подключение…",
        TunnelState.Reconnecting => "Переподключение…",
        TunnelState.Error => "Ошибка",
        _ => "Отключено",
    };

    /// <summary>
    /// Sets the tooltip and remembers what the menu offers: connect needs a session and a stopped
    /// tunnel, disconnect a running one, and the checked server is the selected one.
    /// </summary>
    public void Update(TunnelState state, string server, bool signedIn)
    {
        (this.state, this.server, this.signedIn) = (state, server, signedIn);
        data.Flags = MessageFlag | IconFlag | TipFlag;
        data.Tip = "VPN-RZ · " + StateText(state);
        if (Available) Shell_NotifyIcon(ModifyIcon, ref data);
    }

    public void Notify(string text)
    {
        data.Flags = MessageFlag | IconFlag | TipFlag | InfoFlag;
        data.InfoTitle = "VPN-RZ";
        data.Info = text.Length > 255 ? text[..255] : text;
        if (Available) Shell_NotifyIcon(ModifyIcon, ref data);
    }

    nint Procedure(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint reference)
    {
        if (message == CallbackMessage) {
            var mouse = (uint)lParam & 0xFFFF;
            // A double click opens the window; a right click (or the keyboard menu key) opens
            // the menu.
            if (mouse == 0x0203) command(1);
            else if (mouse is 0x0205 or 0x007B) ShowMenu();
            return 0;
        }
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    void ShowMenu()
    {
        var running = state is TunnelState.Connected or TunnelState.Connecting
                      or TunnelState.Reconnecting;
        var menu = CreatePopupMenu();
        try {
            Item(menu, 1, "Открыть VPN-RZ", true, false);
            Item(menu, 2, "Подключить", signedIn && !running, false);
            Item(menu, 3, "Отключить", running, false);
            AppendMenu(menu, 0x800, 0, null);
            Item(menu, 4, "Лучший сервер", signedIn, server == "VPN-RZ-BEST");
            Item(menu, 5, "Россия", signedIn, server == "VPN-RZ-RU-AUTO");
            Item(menu, 6, "Нидерланды", signedIn, server == "VPN-RZ-NL-1");
            AppendMenu(menu, 0x800, 0, null);
            Item(menu, 7, "Выход", true, false);
            GetCursorPos(out var point);
            // The window must be in the foreground, or the menu stays open after a click
            // elsewhere.
            SetForegroundWindow(window);
            var chosen = TrackPopupMenu(menu, 0x100 | 0x2, point.X, point.Y, 0, window, 0);
            if (chosen != 0) command(chosen);
        } finally { DestroyMenu(menu); }
    }

    static void Item(nint menu, int id, string text, bool enabled, bool selected) =>
        AppendMenu(menu, (enabled ? 0u : 1u) | (selected ? 8u : 0u), (nuint)id, text);

    public void Dispose()
    {
        if (Available) Shell_NotifyIcon(DeleteIcon, ref data);
        RemoveWindowSubclass(window, procedure, 1);
        if (icon != 0) DestroyIcon(icon);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NotifyIconData
    {
        public int Size;
        public nint Window;
        public uint Id, Flags, CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State, StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    struct Point { public int X, Y; }

    internal delegate nint SubclassProcedure(nint window, uint message, nint wParam, nint lParam,
                                             nuint id, nuint reference);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);
    [DllImport("comctl32.dll")]
    internal static extern bool SetWindowSubclass(nint window, SubclassProcedure procedure,
                                                  nuint id, nuint reference);
    [DllImport("comctl32.dll")]
    internal static extern bool RemoveWindowSubclass(nint window, SubclassProcedure procedure,
                                                     nuint id);
    [DllImport("comctl32.dll")]
    internal static extern nint DefSubclassProc(nint window, uint message, nint wParam,
                                                nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint LoadImage(nint instance, string name, uint type, int width, int height,
                                 uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);
    [DllImport("user32.dll")]
    static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved,
                                     nint window, nint rectangle);
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);
}

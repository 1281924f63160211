using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace WELVITIA.App;

/// <summary>
/// Gives the main window its starting size and keeps it from shrinking below the size that the
/// single-column layouts fit; both are in effective pixels, scaled to the window's display.
/// </summary>
public sealed class WindowSizing : IDisposable
{
    const int StartWidth = 1120, StartHeight = 760, MinimumWidth = 460, MinimumHeight = 560;
    readonly nint window;
    readonly TrayIcon.SubclassProcedure procedure;

    public WindowSizing(Window target)
    {
        window = WindowNative.GetWindowHandle(target);
        procedure = Procedure;
        TrayIcon.SetWindowSubclass(window, procedure, 2, 0);
        // The starting size never exceeds the work area of the display the window opens on.
        var scale = GetDpiForWindow(window) / 96.0;
        var area = DisplayArea.GetFromWindowId(target.AppWindow.Id,
            DisplayAreaFallback.Primary).WorkArea;
        target.AppWindow.Resize(new SizeInt32(
            Math.Min(area.Width, (int)(StartWidth * scale)),
            Math.Min(area.Height, (int)(StartHeight * scale))));
    }

    /// <summary>
    /// WM_GETMINMAXINFO: ptMinTrackSize lies 24 bytes into MINMAXINFO, after three POINTs.
    /// </summary>
    nint Procedure(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint reference)
    {
        if (message == 0x0024) {
            var scale = GetDpiForWindow(hwnd) / 96.0;
            Marshal.WriteInt32(lParam, 24, (int)(MinimumWidth * scale));
            Marshal.WriteInt32(lParam, 28, (int)(MinimumHeight * scale));
            return 0;
        }
        return TrayIcon.DefSubclassProc(hwnd, message, wParam, lParam);
    }

    public void Dispose() => TrayIcon.RemoveWindowSubclass(window, procedure, 2);

    [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint window);
}

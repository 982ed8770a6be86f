using System.Drawing;
using System.Runtime.InteropServices;

namespace TorroNex.Interop;

/// <summary>
/// The window calls the hosts need. On Windows they go to user32; under Mono, where there is no
/// user32, WinForms' own focus and cursor calls and libX11 do the same work.
/// </summary>
public static class Native
{
    private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>X connection for window queries, opened on first use.</summary>
    private static nint _display;

    /// <summary>
    /// Kept in a field so the collector never frees it. X errors, such as a window that was
    /// destroyed while the host still draws into it, are ignored rather than ending the process.
    /// </summary>
    private static readonly XErrorHandler IgnoreXErrors = (_, _) => 0;

    public static bool SetForegroundWindow(nint hwnd)
    {
        if (IsWindows) return User32SetForegroundWindow(hwnd);
        if (Control.FromHandle(hwnd) is not Form form) return false;
        form.Activate();
        return true;
    }

    /// <summary>Screen position of the mouse cursor.</summary>
    public static bool GetCursorPos(out Point point)
    {
        if (IsWindows) return User32GetCursorPos(out point);
        point = Cursor.Position;
        return true;
    }

    /// <summary>Client size of any window by handle, this process's or another's; false once it is gone.</summary>
    public static bool GetClientSize(nint hwnd, out Size size)
    {
        size = Size.Empty;
        if (IsWindows)
        {
            if (!IsWindow(hwnd) || !GetClientRect(hwnd, out var rect)) return false;
            size = rect.Size;
            return true;
        }
        if (_display == IntPtr.Zero)
        {
            XSetErrorHandler(IgnoreXErrors);
            _display = XOpenDisplay(IntPtr.Zero);
        }
        if (XGetGeometry(_display, hwnd, out _, out _, out _, out int width, out int height, out _, out _) == 0) return false;
        size = new Size(width, height);
        return true;
    }

    private delegate int XErrorHandler(nint display, nint errorEvent);

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] private static extern nint XSetErrorHandler(XErrorHandler handler);
    [DllImport("libX11.so.6")] private static extern int XGetGeometry(nint display, nint drawable, out nint root, out int x, out int y,
        out int width, out int height, out int border, out int depth);

    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);

    /// <summary>Left and top of a client rectangle are always 0, so its right and bottom are the size.</summary>
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out Rectangle rect);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool User32SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool User32GetCursorPos(out Point point);
}

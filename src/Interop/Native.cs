using System.Drawing;
using System.Runtime.InteropServices;

namespace TorroNex.Interop;

/// <summary>
/// The two window calls the saver needs. On Windows they go to user32; under Mono, where there is
/// no user32, WinForms' own focus and cursor calls do the same work.
/// </summary>
public static class Native
{
    private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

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

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool User32SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool User32GetCursorPos(out Point point);
}

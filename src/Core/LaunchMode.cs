/*
 * Pairs the launch kind with a window handle, which is 0 for Show and for Configure without a
 * parent.
 */
namespace TorroNex.Core;

public enum LaunchKind { Show, Preview, Configure }

/// <summary>How the process was launched by Windows.</summary>
public readonly record struct LaunchMode(LaunchKind Kind, nint WindowHandle)
{
    public static LaunchMode Show() => new(LaunchKind.Show, 0);
    public static LaunchMode Preview(nint hwnd) => new(LaunchKind.Preview, hwnd);
    public static LaunchMode Configure(nint parent) => new(LaunchKind.Configure, parent);
}

using System.Drawing;

namespace TorroNex.Interop;

/// <summary>
/// The borderless, topmost window that covers one screen while the saver runs. It paints nothing
/// itself, so WinForms never draws over the GL picture.
/// </summary>
public sealed class SaverWindow : Form
{
    public SaverWindow(Rectangle bounds)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        BackColor = Color.Black;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
    }
}

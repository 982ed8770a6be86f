using System.Drawing;

namespace TorroNex.Interop;

/// <summary>
/// The resizable developer window. WindowHost sets its title and reads its keys; GL draws into its
/// client area, which WinForms leaves unpainted.
/// </summary>
public sealed class DevWindow : Form
{
    public DevWindow()
    {
        Text = "TorroNex (dev)";
        ClientSize = new Size(960, 540);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
    }
}

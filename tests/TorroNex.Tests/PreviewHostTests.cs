/*
 * Runs PreviewHost on its own thread against a borderless 152 by 112 form placed at the screen
 * origin. It then checks two things: the host drew into that window, and the thread ends once the
 * window is destroyed.
 */
using System.Drawing;
using TorroNex.Core;
using TorroNex.Effects;
using TorroNex.Hosts;

namespace TorroNex.Tests;

[Collection("Display")]
public class PreviewHostTests
{
    [Fact]
    public void Preview_draws_into_the_given_window_and_ends_when_it_is_gone()
    {
        var pane = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Bounds = new Rectangle(0, 0, 152, 112) };
        pane.Show();
        var handle = pane.Handle;
        var preview = new Thread(() => PreviewHost.Run(EffectCatalog.Create(), new SaverSettings { EffectId = "test" }, handle));
        preview.Start();

        using var shot = new Bitmap(152, 112);
        // Pumps messages for three seconds so the form paints and the preview draws before the
        // screen area under the pane is copied.
        for (var until = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < until;) Application.DoEvents();
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(0, 0, 0, 0, shot.Size);
        pane.Dispose();
        // Disposing the form destroys its window. The loop keeps pumping messages for up to ten
        // seconds while waiting for PreviewHost.Run to return.
        for (var until = DateTime.UtcNow.AddSeconds(10); preview.IsAlive && DateTime.UtcNow < until;) Application.DoEvents();

        Assert.False(preview.IsAlive, "the preview kept running after its window was gone");
        // The test pattern's yellow frame lines the pane's edge.
        Assert.Equal(Color.FromArgb(255, 255, 0).ToArgb(), shot.GetPixel(0, 56).ToArgb());
    }
}

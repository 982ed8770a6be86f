using System.Diagnostics;
using TorroNex.Core;
using TorroNex.Interop;
using TorroNex.Rendering;

namespace TorroNex.Hosts;

/// <summary>
/// The live preview inside another program's window (on Windows the preview pane of the
/// screensaver dialog), at that window's size, until the window is gone.
/// </summary>
public static class PreviewHost
{
    public static void Run(EffectRegistry registry, SaverSettings baseSettings, nint parent)
    {
        var settings = baseSettings.Clone().Clamp();
        if (!Native.GetClientSize(parent, out var size)) return;

        using var ctx = new GlContext(parent);
        ctx.MakeCurrent();
        using var target = new RenderTarget(1, 1);
        // An id the registry doesn't know, such as shuffle, gives its first effect.
        using var effect = registry.Create(settings.EffectId);
        effect.Initialize(new EffectContext { Shaders = new ShaderLibrary(), Seed = 0x1234, Settings = settings });

        var clock = Stopwatch.StartNew();
        double last = 0, effectTime = 0;
        double frameBudget = settings.FpsCap > 0 ? 1.0 / settings.FpsCap : 0;
        int lastW = -1, lastH = -1;
        // Each frame asks for the window's size, which also tells when it has been closed.
        while (Native.GetClientSize(parent, out size))
        {
            double now = clock.Elapsed.TotalSeconds;
            double dt = now - last;
            last = now;
            effectTime += dt * settings.Speed;

            int w = Math.Max(1, size.Width), h = Math.Max(1, size.Height);
            int rtW = Math.Max(1, (int)Math.Round(w * settings.QualityScale));
            int rtH = Math.Max(1, (int)Math.Round(h * settings.QualityScale));
            target.Resize(rtW, rtH);
            if (rtW != lastW || rtH != lastH)
            {
                effect.Resize(rtW, rtH);
                (lastW, lastH) = (rtW, rtH);
            }
            ScreenshotHost.RenderFrame(effect, target, effectTime, (float)(dt * settings.Speed), settings);
            target.BlitToScreen(w, h);
            ctx.SwapBuffers();

            int sleepMs = (int)((frameBudget - (clock.Elapsed.TotalSeconds - now)) * 1000);
            Thread.Sleep(Math.Max(1, sleepMs));
        }
    }
}

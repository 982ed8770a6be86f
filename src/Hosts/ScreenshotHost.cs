using TorroNex.Core;
using TorroNex.Interop;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Hosts;

/// <summary>Renders one effect offscreen for a short run of frames and exports the last one.</summary>
public static class ScreenshotHost
{
    public const int Width = 960, Height = 540, Frames = 90;
    private const float FrameSeconds = 1f / 30;

    public static void Run(EffectRegistry registry, SaverSettings settings, string effectId, string path)
    {
        var bgra = Render(registry, settings, effectId, Width, Height, Frames);
        ImageIo.SaveBgraBottomUpToPng(bgra, Width, Height, path);
        Log.Info($"screenshot {effectId} -> {path}");
    }

    /// <summary>The last frame as bottom-up BGRA rows, as RenderTarget.ReadPixelsBgra reads it.</summary>
    public static byte[] Render(EffectRegistry registry, SaverSettings settings, string effectId,
        int width, int height, int frames)
    {
        settings = settings.Clone().Clamp();
        settings.EffectId = effectId;
        // The context needs a native window; it is never shown, since drawing goes to the target.
        using var window = new Form();
        using var ctx = new GlContext(window.Handle);
        ctx.MakeCurrent();
        using var target = new RenderTarget(width, height);
        using var effect = registry.Create(effectId);
        effect.Initialize(new EffectContext { Shaders = new ShaderLibrary(), Seed = 0x1234, Settings = settings });
        effect.Resize(width, height);
        for (int i = 0; i < frames; i++)
            RenderFrame(effect, target, i * FrameSeconds * settings.Speed, FrameSeconds * settings.Speed, settings);
        return target.ReadPixelsBgra();
    }

    /// <summary>One frame of the effect into the cleared target, at the target's size.</summary>
    internal static void RenderFrame(IEffect effect, RenderTarget target, double time, float dt, SaverSettings settings)
    {
        target.BindForRender();
        GL.ClearColor(0f, 0f, 0f, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        effect.RenderFrame(new FrameInfo
        {
            Time = time,
            Dt = dt,
            Width = target.Width,
            Height = target.Height,
            Seed = 0x1234,
            Settings = settings,
        });
    }
}

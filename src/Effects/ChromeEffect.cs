using System.Collections.Generic;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// Morphing liquid-chrome blobs. One fullscreen pass.
/// </summary>
public sealed class ChromeEffect : IEffect
{
    /// <summary>
    /// One fullscreen-triangle shader; the effect holds no vertex buffer of its own.
    /// </summary>
    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public string Id => "chrome";
    public string DisplayName => "Liquid Chrome";

    public IReadOnlyList<EffectParam> Parameters { get; } =
    [
        EffectParam.Slider("speed", "Morph speed", 0.3, 2.0, 1.0),
        EffectParam.Slider("spread", "Blob spread", 0.8, 2.2, 1.4),
    ];

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("chrome.frag");
        // core profile requires a bound VAO even though a fullscreen (gl_VertexID) draw
        // reads no vertex data — without one the draws silently fail and the effect
        // renders nothing.
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// The size arrives every frame as u_res, so there is nothing to reallocate.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        float speed = (float)settings.GetParam(Id, "speed", 1.0);
        _program.Use();
        // Scaling time, not a separate uniform, makes morph speed change the pace of the whole
        // animation.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _program.Set("u_brightness", settings.Brightness);
        _program.Set("u_spread", (float)settings.GetParam(Id, "spread", 1.4));
        // Only the low 16 bits are used, giving a seed value in 0..1.
        _program.Set("u_seed", (_seed & 0xFFFFu) / 65535f);

        GL.BindVertexArray(_vao);
        // Three vertices make a single triangle that covers the whole screen.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

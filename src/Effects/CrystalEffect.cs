using System.Collections.Generic;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// A spinning prism crystal that splits light into palette spectra. One fullscreen pass.
/// </summary>
public sealed class CrystalEffect : IEffect
{
    /// <summary>
    /// One fullscreen-triangle shader with no vertex buffer.
    /// </summary>
    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public string Id => "crystal";
    public string DisplayName => "Prism Crystal";

    public IReadOnlyList<EffectParam> Parameters { get; } =
    [
        EffectParam.Slider("dispersion", "Rainbow split", 0.3, 2.0, 1.0),
        EffectParam.Slider("speed", "Spin", 0.2, 2.0, 1.0),
    ];

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("crystal.frag");
        // core profile requires a bound VAO even though a fullscreen (gl_VertexID) draw
        // reads no vertex data — without one the draws silently fail and the effect
        // renders nothing.
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// No size-dependent state; the resolution is passed each frame.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        float speed = (float)settings.GetParam(Id, "speed", 1.0);
        _program.Use();
        // The spin slider scales the shader clock, so rotation speed follows it.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _program.Set("u_brightness", settings.Brightness);
        // The rainbow-split slider is passed to the shader as u_disp.
        _program.Set("u_disp", (float)settings.GetParam(Id, "dispersion", 1.0));
        // The low 16 bits of the seed, mapped into 0..1.
        _program.Set("u_seed", (_seed & 0xFFFFu) / 65535f);

        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

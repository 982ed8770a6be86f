using System.Collections.Generic;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// Gravitationally-lensed black hole with an accretion disk. One fullscreen pass —
/// the whole effect is the fragment shader.
/// </summary>
public sealed class BlackHoleEffect : IEffect
{
    /// <summary>
    /// Drawn by one fullscreen triangle that takes its vertices from gl_VertexID.
    /// </summary>
    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public string Id => "blackhole";
    public string DisplayName => "Black Hole";

    public IReadOnlyList<EffectParam> Parameters { get; } =
    [
        EffectParam.Slider("diskBright", "Disk brightness", 0.3, 2.5, 1.2),
        EffectParam.Slider("spin", "Disk spin", 0.2, 3.0, 1.0),
    ];

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("blackhole.frag");
        // core profile requires a bound VAO even though a fullscreen (gl_VertexID) draw
        // reads no vertex data — without one the draws silently fail and the effect
        // renders nothing.
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// Empty because the shader gets the resolution every frame through u_res.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        _program.Use();
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _program.Set("u_brightness", settings.Brightness);
        _program.Set("u_diskBright", (float)settings.GetParam(Id, "diskBright", 1.2));
        _program.Set("u_spin", (float)settings.GetParam(Id, "spin", 1.0));
        // The low 16 bits of the seed, mapped into 0..1; for example 0x8000 gives about 0.5.
        _program.Set("u_seed", (_seed & 0xFFFFu) / 65535f);

        GL.BindVertexArray(_vao);
        // Three vertices are one oversized triangle that covers the whole screen.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

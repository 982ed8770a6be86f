using System.Collections.Generic;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// Drifting volumetric clouds drawn in one fullscreen pass.
/// </summary>
public sealed class CloudsEffect : IEffect
{
    /// <summary>
    /// One fullscreen-triangle shader; the effect keeps no vertex data.
    /// </summary>
    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public string Id => "clouds";
    public string DisplayName => "Volumetric Clouds";

    public IReadOnlyList<EffectParam> Parameters { get; } =
    [
        EffectParam.Slider("coverage", "Cloud cover", 0.2, 0.7, 0.42),
        EffectParam.Slider("speed", "Drift speed", 0.3, 2.0, 1.0),
    ];

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("clouds.frag");
        // core profile requires a bound VAO even though a fullscreen (gl_VertexID) draw
        // reads no vertex data — without one the draws silently fail and the effect
        // renders nothing.
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// The resolution reaches the shader every frame, so resizing needs no work.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        _program.Use();
        // Unlike the other effects, time is passed unscaled and drift speed goes in separately as
        // u_speed.
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _program.Set("u_brightness", settings.Brightness);
        // The default 0.42 matches the slider's default, which sits inside its 0.2 to 0.7 range.
        _program.Set("u_coverage", (float)settings.GetParam(Id, "coverage", 0.42));
        _program.Set("u_speed", (float)settings.GetParam(Id, "speed", 1.0));
        // The low 16 bits of the seed, normalised into 0..1.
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

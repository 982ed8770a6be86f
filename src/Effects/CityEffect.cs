using System.Collections.Generic;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// A neon night city drawn in one fullscreen pass. The whole scene lives in the
/// fragment shader.
/// </summary>
public sealed class CityEffect : IEffect
{
    /// <summary>
    /// One fullscreen-triangle shader; no vertex data and no offscreen target.
    /// </summary>
    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public string Id => "city";
    public string DisplayName => "Neon City";

    public IReadOnlyList<EffectParam> Parameters { get; } =
    [
        EffectParam.Slider("speed", "Flight speed", 0.3, 2.0, 1.0),
        EffectParam.Slider("haze", "Neon haze", 0.5, 2.0, 1.0),
    ];

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("city.frag");
        // core profile requires a bound VAO even though a fullscreen (gl_VertexID) draw
        // reads no vertex data — without one the draws silently fail and nothing renders.
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// Nothing depends on size here; the resolution is passed each frame.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        float speed = (float)settings.GetParam(Id, "speed", 1.0);
        _program.Use();
        // Flight speed scales the shader clock, so all motion in the scene speeds up together.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _program.Set("u_brightness", settings.Brightness);
        // The haze slider is passed to the shader under the name u_density.
        _program.Set("u_density", (float)settings.GetParam(Id, "haze", 1.0));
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

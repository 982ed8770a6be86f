/*
 * Draws a star surface in one fullscreen shader pass per frame. Time scaled by the speed slider,
 * resolution, palette, brightness, flare activity and a seed-derived value are passed as uniforms,
 * and no offscreen state is kept.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK;
using TorroNex.Core;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// A churning star surface with adjustable flare activity.
/// Single fullscreen pass.
/// </summary>
public sealed class SolarEffect : IEffect
{
    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public string Id => "solar";
    public string DisplayName => "Living Star";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("activity", "Flare activity", 0.5, 2.0, 1.1),
        EffectParam.Slider("speed", "Churn speed", 0.3, 2.0, 1.0)
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("solar.frag");
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// Nothing here depends on window size, because the resolution is sent with every frame.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        float speed = (float)settings.GetParam(Id, "speed", 1.0);

        _program.Use();
        // The phase is time × speed, so 2.0 runs the churn twice as fast as 1.0.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _program.Set("u_brightness", settings.Brightness);
        _program.Set("u_activity", (float)settings.GetParam(Id, "activity", 1.1));
        // The low 16 bits of the seed are mapped into [0, 1].
        _program.Set("u_seed", (_seed & 0xFFFF) / 65535f);

        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

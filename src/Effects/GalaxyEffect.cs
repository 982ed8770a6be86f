using OpenTK.Graphics.OpenGL4;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// A fly-through spiral galaxy: log-spiral arms of star nebulae × swirling star-gas detail ×
/// galactic dust lanes, with a luminous core and scattered stars, over a near-black sky.
/// Rendered as one fullscreen GLSL fragment pass driven by the deterministic simulation clock.
/// </summary>
public sealed class GalaxyEffect : IEffect
{
    public GalaxyEffect() { }

    public string Id => "galaxy";
    public string DisplayName => "Spiral Galaxy";

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public IReadOnlyList<EffectParam> Parameters { get; } = new EffectParam[]
    {
        EffectParam.Slider("arms", "Spiral arms", 2.0, 6.0, 2.0),
        EffectParam.Slider("speed", "Rotation", 0.2, 2.0, 1.0),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("galaxy.frag");
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// Every frame is a stateless fullscreen pass sized from frame.Resolution, so resizing needs no
    /// work.
    /// </summary>
    public void Resize(int width, int height) { }
    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        float speed = (float)s.GetParam(Id, "speed", 1.0);
        _program.Use();
        // Speed scales the clock passed to the shader rather than acting as a separate uniform, so
        // changing the slider mid-run makes the animation jump in phase.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        // The arm count is rounded to a whole number, so a slider value of 3.4 draws 3 arms.
        _program.Set("u_arms", MathF.Round((float)s.GetParam(Id, "arms", 2.0)));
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

using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// The flagship: fly through an endless raymarched fractal (Mandelbulb, or the Mandelbox
/// "origami" lattice) with soft shadows and ambient occlusion, banking into a slow turn.
/// Everything happens in one GLSL fragment shader driven by the deterministic simulation clock.
/// </summary>
public sealed class FractalFlightEffect : IEffect
{
    public FractalFlightEffect() { }

    public string Id => "fractal";
    public string DisplayName => "Fractal Flight";

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public IReadOnlyList<EffectParam> Parameters { get; } = new EffectParam[]
    {
        EffectParam.Choice("shape", "Shape", new[] { "Mandelbulb", "Mandelbox" }, 0),
        EffectParam.Slider("camSpeed", "Camera speed", 0.1, 3.0, 1.0),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("fractal.frag");
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// Drawing is one fullscreen triangle sized from frame.Resolution each frame, so there is no
    /// size-dependent state to rebuild here.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        // The choice is stored as a number and rounded to an int: 0 is Mandelbulb and 1 is
        // Mandelbox.
        int shape = (int)Math.Round(s.GetParam(Id, "shape", 0.0));

        _program.Use();
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_camSpeed", (float)s.GetParam(Id, "camSpeed", 1.0));
        _program.Set("u_shape", shape);
        // Only the low 16 bits of the seed reach the shader, mapped onto 0..1.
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

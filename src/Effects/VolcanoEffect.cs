using TorroNex.Core;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// Volcanic world flight. All the scene work happens
/// per-pixel in <c>volcano.frag</c>; this class only owns the shader and the fullscreen triangle.
/// </summary>
public sealed class VolcanoEffect : IEffect
{
    private ShaderProgram? _program;
    private int _vao;
    private uint _seed;

    public string Id => "volcano";
    public string DisplayName => "Volcanic World";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("speed", "Flight speed", 0.3, 2.0, 1.0),
        EffectParam.Slider("lava", "Lava glow", 0.5, 1.6, 1.0),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;                // seeds the generated map layout
        _program = context.Shaders.LoadFullscreen("volcano.frag");
        _vao = GL.GenVertexArray();          // core profile needs a bound VAO to draw
    }

    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        // These fallbacks match the slider defaults declared in Parameters.
        float speed = (float)s.GetParam(Id, "speed", 1.0);
        _program!.Use();
        // Speed scales total elapsed time instead of accumulating per frame, so changing it
        // mid-run jumps the scene to another point.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_lava", (float)s.GetParam(Id, "lava", 1.0));
        // Maps the low 16 bits of the seed to 0..1, e.g. 0x8000 gives about 0.5. Sixteen bits stay
        // exact in a float.
        _program.Set("u_seed", (float)(_seed & 0xFFFF) / 0xFFFF);
        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        // Guards Dispose when Initialize never ran.
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

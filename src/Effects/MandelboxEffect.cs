using OpenTK.Graphics.OpenGL4;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// A flight down an endless carpentered Mandelbox megastructure: corridors of origami lattice,
/// chambers and towers, carved into the box's natural lacy "boxes and pillars" level rather than
/// its sheet-blob fill, and fragment with distance into swarms of floating shards. Rendered as one
/// fullscreen GLSL fragment pass driven by the deterministic simulation clock.
/// </summary>
public sealed class MandelboxEffect : IEffect
{
    public MandelboxEffect() { }

    public string Id => "mandelbox";
    public string DisplayName => "Mandelbox Megastructure";

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public IReadOnlyList<EffectParam> Parameters { get; } = new EffectParam[]
    {
        EffectParam.Slider("scale", "Fold scale", -2.2, -1.4, -1.8),
        EffectParam.Slider("speed", "Flight speed", 0.3, 2.0, 1.0),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("mandelbox.frag");
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// The fullscreen pass reads resolution from the frame every time, so nothing needs resizing.
    /// </summary>
    public void Resize(int width, int height) { }
    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        float speed = (float)s.GetParam(Id, "speed", 1.0);

        _program.Use();
        // The flight speed scales the clock itself, so a change causes a jump in position rather
        // than a gradual speed-up.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_scale", (float)s.GetParam(Id, "scale", -1.8));
        // The low 16 bits of the seed are divided by 65535 to give a value from 0 to 1 for the
        // shader.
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

using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// A fly-through Kleinian limit set: an IFS fold structure hollowed out into glowing cages,
/// arches and filigree roofs, with occlusion shading and heavy atmospheric light. Space is
/// repeated along an endless stair so the flight is infinite.
/// </summary>
public sealed class KleinianEffect : IEffect
{
    public KleinianEffect() { }

    public string Id => "kleinian";
    public string DisplayName => "Kleinian Cathedral";

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public IReadOnlyList<EffectParam> Parameters { get; } = new EffectParam[]
    {
        EffectParam.Slider("camSpeed", "Camera speed", 0.1, 3.0, 1.0),
        EffectParam.Slider("fold", "Fold angle", 0.3, 1.0, 0.46),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("kleinian.frag");
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// This has no size-dependent state, since resolution comes from the frame each draw.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        _program.Use();
        // Unlike the speed-scaled effects, the clock goes in raw and camSpeed is passed separately
        // for the shader to apply.
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_camSpeed", (float)s.GetParam(Id, "camSpeed", 1.0));
        // The fold angle is limited to 0.3..1.0 by the slider range, with a default of 0.46.
        _program.Set("u_fold", (float)s.GetParam(Id, "fold", 0.46));
        // Only the low 16 bits of the seed are used, divided by 65535 so the value lies in 0..1.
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

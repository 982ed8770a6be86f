using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// Aurora Borealis: a full-screen shader driven by time, the active palette,
/// brightness, an activity level and the seed.
/// </summary>
public sealed class AuroraEffect : IEffect
{
    public string Id => "aurora";
    public string DisplayName => "Aurora Borealis";

    // Personality params only — palette and brightness come from the global
    // settings, same as every other effect.
    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("activity", "Aurora intensity", 0.5, 2.0, 1.0),
        EffectParam.Slider("speed", "Dance speed", 0.3, 2.0, 1.0),
    };

    private ShaderProgram? _program;
    private int _vao;
    private uint _seed;

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("aurora.frag");
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// The shader uses u_res each frame and holds no size-dependent resources, so resizing needs no
    /// work here.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        float speed = (float)s.GetParam(Id, "speed", 1.0);
        _program!.Use();
        // The effect's own speed slider multiplies time that global Speed has already scaled.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_activity", (float)s.GetParam(Id, "activity", 1.0));
        // Only the low 16 bits of the seed are used, mapped to 0 to 1 so monitors get different
        // but stable variation. For example, 0xFFFF gives 1.0.
        _program.Set("u_seed", (_seed & 0xFFFF) / 65535f);
        GL.BindVertexArray(_vao);
        // The VAO is empty. The fullscreen shader builds its triangle from the three vertex ids.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

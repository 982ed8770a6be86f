/*
 * Draws the iridescent membrane in one fullscreen shader pass. Initialize loads the program and an
 * empty vertex array, and RenderFrame must come after it, uploading clock, resolution, palette,
 * brightness, scale and seed before drawing.
 */
using OpenTK.Graphics.OpenGL4;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// A view-dependent Worley membrane cycling through thin-film interference colours:
/// soap film, oil slicks, beetle shells and bubbles. Rendered as one fullscreen GLSL
/// shader driven by the deterministic simulation clock.
/// </summary>
public sealed class IridescentEffect : IEffect
{
    public IridescentEffect() { }

    public string Id => "iridescent";
    public string DisplayName => "Iridescent";

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    /// <summary>
    /// RenderFrame repeats these defaults (1.0, 1.8) in GetParam, so change both together.
    /// </summary>
    public IReadOnlyList<EffectParam> Parameters { get; } = new EffectParam[]
    {
        EffectParam.Slider("speed", "Flow speed", 0.3, 2.0, 1.0),
        EffectParam.Slider("scale", "Pattern scale", 1.0, 3.5, 1.8),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("iridescent.frag");
        _vao = GL.GenVertexArray();
    }

    public void Resize(int width, int height) { }
    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        float speed = (float)s.GetParam(Id, "speed", 1.0);
        _program.Use();
        // Speed multiplies the whole elapsed time, e.g. speed 2 at 10 s gives 20, so moving the
        // slider mid-run jumps the pattern.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_scale", (float)s.GetParam(Id, "scale", 1.8));
        // Keeps the seed's low 16 bits and maps them to 0..1, e.g. 0x8000 gives about 0.5.
        _program.Set("u_seed", (_seed & 0xFFFF) / 65535f);
        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        // _vao stays 0 if Initialize never ran, so nothing ungenerated is deleted.
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

/*
 * Renders an animated scene using only the ocean.frag full-screen fragment shader. Each frame it
 * passes elapsed time, resolution, palette, brightness, the two slider values and a seed fixed at
 * Initialize. It then draws one triangle from an empty vertex array.
 */
using System.Collections.Generic;
using TorroNex.Core;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

public sealed class OceanEffect : IEffect
{
    public string Id => "ocean";
    public string DisplayName => "Ocean";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("choppy", "Choppiness", 1.0, 5.0, 3.5),
        EffectParam.Slider("wind", "Wave speed", 0.3, 2.0, 1.0),
    };

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("ocean.frag");
        _vao = GL.GenVertexArray();
    }

    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        _program.Use();
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        // The fallback of 3.5 given to GetParam matches the choppiness slider's default.
        _program.Set("u_choppy", (float)s.GetParam(Id, "choppy", 3.5));
        _program.Set("u_wind", (float)s.GetParam(Id, "wind", 1.0));
        // Only the low 16 bits of the seed count. Seed 65535 maps to 1.0, and seed 65536 wraps
        // back to 0.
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

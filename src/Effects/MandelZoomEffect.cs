/*
 * Renders an animated fractal zoom using only a full-screen fragment shader. Initialize keeps the
 * seed, loads the shader and creates an empty vertex array. Each RenderFrame then sets time,
 * resolution, palette, brightness, depth and seed as uniforms and draws one triangle.
 */
using System.Collections.Generic;
using TorroNex.Core;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>
/// Infinite fractal zoom, rendered entirely by the mandelzoom.frag full-screen
/// fragment shader; the seed picks the variation.
/// </summary>
public sealed class MandelZoomEffect : IEffect
{
    public string Id => "mandelzoom";
    public string DisplayName => "Infinite Descent";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("speed", "Zoom speed", 0.3, 2.0, 1.0),
        EffectParam.Slider("depth", "Zoom depth", 8.0, 14.0, 11.0),
    };

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("mandelzoom.frag");
        _vao = GL.GenVertexArray();
    }

    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        float speed = (float)s.GetParam(Id, "speed", 1.0);
        _program.Use();
        // Shader time is elapsed time multiplied by the speed slider. For example, 10 s at speed
        // 2.0 gives a u_time of 20.
        _program.Set("u_time", (float)frame.Time * speed);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_depth", (float)s.GetParam(Id, "depth", 11.0));
        // Only the low 16 bits of the seed are used, scaled into 0..1. For example, 0x17FFF keeps
        // 0x7FFF, which gives 32767/65535 ≈ 0.5.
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

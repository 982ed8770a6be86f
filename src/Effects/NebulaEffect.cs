/*
 * Draws an animated image using only the nebula.frag full-screen fragment shader. Initialize
 * stores the seed and creates the program and an empty vertex array, so it must run before
 * RenderFrame. RenderFrame then sets the uniforms and draws a single triangle.
 */
using System.Collections.Generic;
using TorroNex.Core;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

public sealed class NebulaEffect : IEffect
{
    public string Id => "nebula";
    public string DisplayName => "Nebula";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("density", "Cloud density", 0.3, 2.0, 1.0),
        EffectParam.Slider("drift", "Drift speed", 0.2, 2.0, 1.0),
    };

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("nebula.frag");
        _vao = GL.GenVertexArray();
    }

    /// <summary>
    /// Nothing is sized here, because the resolution reaches the shader as u_res on every frame.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        _program.Use();
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_density", (float)s.GetParam(Id, "density", 1.0));
        _program.Set("u_drift", (float)s.GetParam(Id, "drift", 1.0));
        _program.Set("u_seed", (_seed & 0xFFFF) / 65535f);
        GL.BindVertexArray(_vao);
        // The vertex array has no buffers bound, so the three vertices reach the vertex stage with
        // no attribute data.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        // The null check and the non-zero id test let Dispose run even if Initialize never did.
        _program?.Dispose();
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

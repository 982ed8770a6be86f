/*
 * Renders an animated 3D fractal using only the quaternion.frag full-screen fragment shader.
 * Initialize stores the seed, loads the program and creates an empty vertex array. Each
 * RenderFrame then sends time, resolution, palette, brightness, both speed sliders and the seed,
 * and draws one triangle.
 */
using System.Collections.Generic;
using TorroNex.Core;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

public sealed class QuaternionJuliaEffect : IEffect
{
    public string Id => "quaternion";
    public string DisplayName => "Quaternion Julia";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("camSpeed", "Camera speed", 0.1, 3.0, 1.0),
        EffectParam.Slider("morph", "Morph speed", 0.1, 2.0, 1.0),
    };

    private ShaderProgram _program = null!;
    private int _vao;
    private uint _seed;

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _program = context.Shaders.LoadFullscreen("quaternion.frag");
        _vao = GL.GenVertexArray();
    }

    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        _program.Use();
        // Raw elapsed time is passed here. The camera and morph speeds are sent separately rather
        // than multiplied into it.
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(s.Palette));
        _program.Set("u_brightness", s.Brightness);
        _program.Set("u_camSpeed", (float)s.GetParam(Id, "camSpeed", 1.0));
        _program.Set("u_morph", (float)s.GetParam(Id, "morph", 1.0));
        _program.Set("u_seed", (_seed & 0xFFFF) / 65535f);
        GL.BindVertexArray(_vao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        // The null check and the non-zero vertex array id let Dispose run safely before Initialize
        // or a second time.
        _program?.Dispose();
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

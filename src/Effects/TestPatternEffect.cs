/*
 * Draws a fullscreen diagnostic pattern. Initialize loads the "testpattern.frag" program and
 * creates a vertex array, and RenderFrame sets time, resolution, palette index and brightness
 * before drawing one triangle. It has no parameters.
 */
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Effects;

/// <summary>Fullscreen diagnostic pattern used to verify shader/render-loop wiring.</summary>
public sealed class TestPatternEffect : IEffect
{
    private ShaderProgram? _program;
    private int _vao;

    public string Id => "test";
    public string DisplayName => "Test Pattern";

    public IReadOnlyList<EffectParam> Parameters { get; } = Array.Empty<EffectParam>();

    public void Initialize(EffectContext context)
    {
        _program = context.Shaders.LoadFullscreen("testpattern.frag");
        _vao = GL.GenVertexArray();      // core-profile context requires a bound VAO to draw
    }

    /// <summary>
    /// Nothing to rebuild here, because the resolution is sent with every frame as u_res.
    /// </summary>
    public void Resize(int width, int height) { }

    public void RenderFrame(in FrameInfo frame)
    {
        // Initialize must have run first, because the program is only created there.
        _program!.Use();
        _program.Set("u_time", (float)frame.Time);
        _program.Set("u_res", frame.Resolution);
        _program.Set("u_palette", Palettes.IndexOf(frame.Settings.Palette));
        _program.Set("u_brightness", frame.Settings.Brightness);
        GL.BindVertexArray(_vao);
        // Three vertices are drawn with no vertex buffer bound in this class.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _program?.Dispose();
        // The check skips deletion when Initialize never created a vertex array.
        if (_vao != 0) GL.DeleteVertexArray(_vao);
    }
}

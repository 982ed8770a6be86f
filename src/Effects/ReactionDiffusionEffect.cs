/*
 * Runs a Gray-Scott reaction–diffusion simulation on the GPU. Each frame an update fragment pass
 * runs several times over a pair of half-float state textures, swapping read and write after each
 * pass. A display pass then maps the newest state to the screen. Resize and a change of pattern
 * raise a pending-seed flag, and that flag makes the next frame write a fresh initial state before
 * stepping.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK;
using TorroNex.Core;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// Gray-Scott reaction–diffusion, advanced with ping-pong state textures.
///
/// The state field is capped at 600px on its longest side and upsampled on
/// display, so the feature scale stays similar across screen sizes and the
/// simulation cost stays bounded.
/// </summary>
public sealed class ReactionDiffusionEffect : IEffect
{
    /// <summary>
    /// Longest side of the lattice in texels. It is also the square size the state is created at,
    /// and the lattice keeps that size until Resize runs.
    /// </summary>
    private const int SimCap = 600;

    private ShaderProgram _update = null!;
    private ShaderProgram _display = null!;
    private PingPongTarget _state = null!;
    private int _quadVao;
    private uint _seed;

    /// <summary>
    /// Starts at -1, so the first frame always counts as a change of pattern.
    /// </summary>
    private int _pattern = -1;
    private bool _seedPending = true;

    public string Id => "reaction";
    public string DisplayName => "Reaction-Diffusion";

    // Feed/kill regimes, indexed by the "pattern" choice.
    //   0 Coral    (0.0545, 0.062 )
    //   1 Mitosis  (0.0367, 0.0649)
    //   2 Maze     (0.029,  0.057 )
    //   3 Worms    (0.078,  0.061 )
    //   4 Holes    (0.039,  0.058 )
    private static readonly (float Feed, float Kill)[] Presets =
    {
        ( 0.0545f, 0.062f ), // Coral
        ( 0.0367f, 0.0649f ),// Mitosis
        ( 0.0290f, 0.0570f ),// Maze
        ( 0.0780f, 0.0610f ),// Worms
        ( 0.0390f, 0.0580f ),// Holes
    };

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Choice("pattern", "Pattern", new[] { "Coral", "Mitosis", "Maze", "Worms", "Holes" }, 0),
        EffectParam.Slider("speed", "Evolution speed", 0.3, 2.0, 1.0)
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _update = context.Shaders.LoadFullscreen("rd_update.frag");
        _display = context.Shaders.LoadFullscreen("rd_display.frag");
        _quadVao = GL.GenVertexArray();

        _state = new PingPongTarget(SimCap, SimCap, PixelInternalFormat.Rgba16f, PixelFormat.Rgba, PixelType.Float, true, true);
    }

    public void Resize(int width, int height)
    {
        int w = width;
        int h = height;
        int longer = Math.Max(w, h);
        if (longer > SimCap) // cap the simulation lattice at SimCap on the longer side
        {
            // A single scale factor for both sides keeps the aspect ratio. For 1920x1080, s =
            // 0.3125, which gives 600x337 (1080 × 0.3125 = 337.5, truncated).
            float s = (float)SimCap / longer;
            w = Math.Max(1, (int)(width * s));
            h = Math.Max(1, (int)(height * s));
        }
        _state.Resize(w, h);
        // The next frame writes a fresh state at the new lattice size.
        _seedPending = true;
    }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        // The choice arrives as a double and is rounded, then clamped. For example, 2.6 becomes 3
        // (Worms), and out-of-range values become 0 or 4.
        int pattern = Math.Clamp((int)Math.Round(settings.GetParam(Id, "pattern", 0)), 0, Presets.Length - 1);
        if (pattern != _pattern)
        {
            _pattern = pattern; // reseeds in the preset's own regime
            _seedPending = true;
        }

        var preset = Presets[pattern];
        float feed = preset.Feed;
        float kill = preset.Kill;
        float t = (float)frame.Time;

        // Iterations per frame scale with the speed setting.
        int iterations = (int)Math.Clamp(14.0 * settings.GetParam(Id, "speed", 1.0), 2, 30);

        // One texel step in texture coordinates, e.g. (1/600, 1/337) for a 600x337 lattice.
        Vector2 texel = new(1f / _state.Width, 1f / _state.Height);

        // The offscreen passes rebind the draw target, so the caller's framebuffer and viewport
        // are saved here and restored before the display pass.
        int prevFbo = GL.GetInteger(GetPName.DrawFramebufferBinding);
        int[] prevViewport = new int[4];
        GL.GetInteger(GetPName.Viewport, prevViewport);
        GL.Disable(EnableCap.Blend);
        GL.Disable(EnableCap.DepthTest);
        // Core-profile GL needs a bound vertex array to draw, even though these three fullscreen
        // vertices use no attribute buffers.
        GL.BindVertexArray(_quadVao);

        if (_seedPending)
        {
            _state.BindWrite();
            _update.Use();
            _update.Set("u_init", 1);
            // Adding 0.13 per pattern index gives each preset a different initial state for the
            // same seed.
            _update.Set("u_seed", (_seed & 0xFFFF) / 65535f + pattern * 0.13f);

            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            // After this swap the seeded state is the read texture for the first step.
            _state.Swap();
            _seedPending = false;
        }

        _update.Use();
        _update.Set("u_init", 0);
        _update.Set("u_texel", texel);
        _update.Set("u_dA", 1f);
        _update.Set("u_dB", 0.5f);
        _update.Set("u_feed", feed);
        _update.Set("u_kill", kill);
        _update.Set("u_dt", 1f);
        _update.Set("u_seed", (_seed & 0xFFFF) / 65535f);
        for (int i = 0; i < iterations; i++)
        {
            // Each pass gets a later time, 0.02 apart, so the fourth pass (i = 3) sees t + 0.06.
            _update.Set("u_time", t + i * 0.02f);
            _state.BindWrite();
            GL.ActiveTexture(TextureUnit.Texture0);
            // Each pass reads the state written by the previous pass and draws into the other
            // texture of the pair.
            GL.BindTexture(TextureTarget.Texture2D, _state.ReadTexture);
            _update.Set("u_state", 0);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            _state.Swap();
        }

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
        GL.Viewport(prevViewport[0], prevViewport[1], prevViewport[2], prevViewport[3]);

        _display.Use();
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _state.ReadTexture);
        _display.Set("u_state", 0);
        _display.Set("u_texel", texel);
        _display.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _display.Set("u_brightness", settings.Brightness);
        _display.Set("u_time", (float)frame.Time);
        GL.BindVertexArray(_quadVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _update?.Dispose();
        _display?.Dispose();
        _state?.Dispose();
        if (_quadVao != 0) GL.DeleteVertexArray(_quadVao);
    }
}

using OpenTK.Graphics.OpenGL4;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// A Flux particle system written as GLSL shaders: 1024x512 particles advanced in a fragment-shader
/// ping-pong (curl-noise flow plus a slow orbiting flux centre), drawn additively as points into an
/// accumulated, fading buffer — so the trails build up over time like a long exposure.
/// Everything is bounded and deterministic.
/// </summary>
public sealed class FlowFieldEffect : IEffect
{
    public FlowFieldEffect() { }

    public string Id => "flow";
    public string DisplayName => "Flow Field";

    private const int PW = 1024, PH = 512, Count = PW * PH;
    private ShaderProgram _update = null!, _point = null!, _fill = null!, _blit = null!;
    private PingPongTarget _particles = null!;
    private RenderTarget _accum = null!;
    private int _quadVao;
    private uint _seed;
    private bool _seedPending = true;
    private bool _clearAccum = true;

    public IReadOnlyList<EffectParam> Parameters { get; } = new EffectParam[]
    {
        EffectParam.Slider("scale", "Swirl scale", 0.5, 3.0, 1.4),
        EffectParam.Slider("speed", "Flow speed", 0.3, 2.0, 1.0),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _update = context.Shaders.LoadFullscreen("flowfield_update.frag");
        _point = context.Shaders.Load("flowfield_point.vert", "attractor.frag");
        _fill = context.Shaders.LoadFullscreen("fill.frag");
        _blit = context.Shaders.LoadFullscreen("blit.frag");
        _quadVao = GL.GenVertexArray();
        _particles = new PingPongTarget(PW, PH, PixelInternalFormat.Rgba32f, PixelFormat.Rgba, PixelType.Float, false, false);
        // This starts at 1×1 and only gets its real size from Resize, so Resize has to run before
        // frames look right.
        _accum = new RenderTarget(1, 1);
    }

    public void Resize(int width, int height)
    {
        _accum.Resize(width, height);
        _clearAccum = true;
    }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        float aspect = _accum.Height == 0 ? 1f : (float)_accum.Width / _accum.Height;
        float scale = (float)s.GetParam(Id, "scale", 1.4);
        float speed = 0.18f * (float)s.GetParam(Id, "speed", 1.0);
        // A zero or negative Dt falls back to 0.016, and the result is clamped to 0.005..0.05, so
        // a stall or a hitch can't fling particles across the field in one step.
        float dt = Math.Clamp(frame.Dt <= 0 ? 0.016f : frame.Dt, 0.005f, 0.05f);

        // The caller's framebuffer and viewport are saved here because the passes below bind their
        // own targets, and both are restored before the final blit.
        int prevFbo = GL.GetInteger(GetPName.FramebufferBinding);
        int[] prevVp = new int[4];
        GL.GetInteger(GetPName.Viewport, prevVp);
        GL.Disable(EnableCap.DepthTest);
        GL.BindVertexArray(_quadVao);

        // Seed or advance the particle state.
        if (_seedPending)
        {
            _particles.BindWrite();
            GL.Disable(EnableCap.Blend);
            _update.Use();
            _update.Set("u_init", 1);
            // Only the low 16 bits of the seed are used, mapped to 0..1; for example 0x0001_8000
            // gives 32768 / 65535, which is about 0.5.
            _update.Set("u_seed", (_seed & 0xFFFF) / 65535f);
            _update.Set("u_aspect", aspect);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            _particles.Swap();
            _seedPending = false;
        }
        _particles.BindWrite();
        // Blending must be off while writing particle state, or the new positions would mix with
        // whatever the target already holds.
        GL.Disable(EnableCap.Blend);
        _update.Use();
        _update.Set("u_init", 0);
        _update.Set("u_time", (float)frame.Time);
        _update.Set("u_dt", dt);
        _update.Set("u_seed", (_seed & 0xFFFF) / 65535f);
        _update.Set("u_scale", scale);
        _update.Set("u_aspect", aspect);
        _update.Set("u_speed", speed);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _particles.ReadTexture);
        _update.Set("u_particles", 0);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        _particles.Swap();

        // Fade the accumulation, then splat every particle into it additively.
        _accum.BindForRender();
        // This is set by construction and by Resize, so a resized accumulation buffer starts black
        // instead of holding undefined contents.
        if (_clearAccum)
        {
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            _clearAccum = false;
        }
        GL.Enable(EnableCap.Blend);
        // With Zero / SrcColor the destination becomes dst × 0.87 each frame, so old trails fade
        // slowly.
        GL.BlendFunc(BlendingFactorSrc.Zero, BlendingFactorDest.SrcColor);            // multiply toward dark
        _fill.Use();
        _fill.Set("u_color", new OpenTK.Vector4(0.87f, 0.87f, 0.87f, 1f));
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);

        // With One/One every point adds its colour, so overlapping particles brighten the same
        // pixel.
        GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);                  // additive splat
        GL.Enable(EnableCap.ProgramPointSize);
        _point.Use();
        _point.Set("u_pw", PW);
        _point.Set("u_aspect", aspect);
        _point.Set("u_pointSize", 1.3f);
        _point.Set("u_palette", Palettes.IndexOf(s.Palette));
        // Many slow-moving particles share each dot, so trails build up like a long exposure;
        // the intensity is kept low so bright spots don't wash flat against the darker surroundings.
        _point.Set("u_intensity", 0.085f * s.Brightness);
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _particles.ReadTexture);
        _point.Set("u_particles", 0);
        // A single draw issues one point per particle, Count = 1024 × 512 = 524288. The point
        // shader uses u_pw to find each particle's texel.
        GL.DrawArrays(PrimitiveType.Points, 0, Count);

        // The accumulation buffer is not the screen, so it is copied to the restored framebuffer
        // with blending off.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
        GL.Viewport(prevVp[0], prevVp[1], prevVp[2], prevVp[3]);
        GL.Disable(EnableCap.Blend);
        _blit.Use();
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _accum.ColorTexture);
        _blit.Set("u_tex", 0);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _update?.Dispose(); _point?.Dispose(); _fill?.Dispose(); _blit?.Dispose();
        _particles?.Dispose(); _accum?.Dispose();
        if (_quadVao != 0) GL.DeleteVertexArray(_quadVao);
    }
}

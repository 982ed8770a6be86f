using OpenTK.Graphics.OpenGL4;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// Incompressible semi-Lagrangian fluid smoke: the dye is carried along a divergence-free
/// streamfunction velocity field that winds each frame, so it continuously folds and tears into
/// swirling, wispy eddies while the palette colours it in — without ever fully settling.
/// Renders at a capped internal resolution so it stays smooth at any screen size.
/// </summary>
public sealed class FluidEffect : IEffect
{
    public FluidEffect() { }

    public string Id => "fluid";
    public string DisplayName => "Fluid Smoke";

    /// <summary>
    /// Only the longest side is capped. For example, a 1920×1080 screen gives k = 720 / 1920 =
    /// 0.375, so the buffer is 720×405.
    /// </summary>
    private const int SimCap = 720; // longest side of the dye buffer
    private ShaderProgram _advect = null!, _display = null!;
    private PingPongTarget _dye = null!;
    private int _quadVao;
    private uint _seed;
    private bool _seedPending = true;

    public IReadOnlyList<EffectParam> Parameters { get; } = new EffectParam[]
    {
        EffectParam.Slider("swirl", "Swirl", 0.3, 2.0, 1.0),
        EffectParam.Slider("speed", "Flow speed", 0.4, 2.0, 1.0),
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _advect = context.Shaders.LoadFullscreen("fluid_advect.frag");
        _display = context.Shaders.LoadFullscreen("fluid_display.frag");
        _quadVao = GL.GenVertexArray();
        _dye = new PingPongTarget(SimCap, SimCap, PixelInternalFormat.Rgba16f, PixelFormat.Rgba, PixelType.Float,
            linear: true, repeat: true);
    }

    public void Resize(int width, int height)
    {
        int w = width, h = height;
        if (Math.Max(w, h) > SimCap)
        {
            float k = SimCap / (float)Math.Max(w, h);
            // The Max(1, …) keeps a very thin window from truncating a side to zero.
            w = Math.Max(1, (int)(w * k));
            h = Math.Max(1, (int)(h * k));
        }
        _dye.Resize(w, h);
        // A resize drops the dye and restarts from black, since the old contents no longer match
        // the new grid.
        _seedPending = true;
    }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        float aspect = _dye.Height == 0 ? 1f : (float)_dye.Width / _dye.Height;

        int prevFbo = GL.GetInteger(GetPName.FramebufferBinding);
        int[] prevVp = new int[4];
        GL.GetInteger(GetPName.Viewport, prevVp);
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.Blend);
        GL.BindVertexArray(_quadVao);

        // Seed a black field first (the shader ramps dye in from nothing), then advect.
        if (_seedPending)
        {
            _dye.ClearBoth(0, 0, 0, 1);
            _seedPending = false;
        }

        _dye.BindWrite();
        _advect.Use();
        _advect.Set("u_time", (float)frame.Time);
        // The speed slider of 0.4 to 2.0 gives a per-frame step of 0.00064 to 0.0032. The step
        // does not depend on frame Dt.
        _advect.Set("u_step", 0.0016f * (float)s.GetParam(Id, "speed", 1.0));
        _advect.Set("u_swirl", (float)s.GetParam(Id, "swirl", 1.0));
        _advect.Set("u_aspect", aspect);
        _advect.Set("u_seed", (_seed & 0xFFFF) / 65535f);
        _advect.Set("u_palette", Palettes.IndexOf(s.Palette));
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _dye.ReadTexture);
        _advect.Set("u_dye", 0);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        _dye.Swap();

        // The dye pass changed the framebuffer and viewport, so the caller's saved values are
        // restored before displaying.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
        GL.Viewport(prevVp[0], prevVp[1], prevVp[2], prevVp[3]);
        _display.Use();
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _dye.ReadTexture);
        _display.Set("u_dye", 0);
        _display.Set("u_brightness", s.Brightness);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    public void Dispose()
    {
        _advect?.Dispose(); _display?.Dispose();
        _dye?.Dispose();
        if (_quadVao != 0) GL.DeleteVertexArray(_quadVao);
    }
}

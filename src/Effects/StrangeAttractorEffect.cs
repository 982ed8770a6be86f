/*
 * Animates strange attractors on the CPU and renders the particles into an offscreen accumulation
 * texture, which is then copied to the screen. Each frame ReadSettings picks the attractor, trail
 * fade and intensity, and a change of attractor reseeds every particle and clears the texture.
 * Simulate then advances all positions by one Euler step scaled by frame time. The flat position
 * array is uploaded to the vertex buffer, and the render pass fades the texture, adds the points
 * and blits the result. The position array, vertex buffer and random generator carry state from
 * one step to the next.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK;
using TorroNex.Core;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// 3D strange attractors with parameter breathing, iterated on the CPU and rendered as points
/// into an accumulation texture: each frame the texture is faded multiplicatively toward black,
/// the points are added on top, and the result is blitted to the screen.
/// </summary>
public sealed class StrangeAttractorEffect : IEffect
{
    /// <summary>
    /// Positions live in _pos as N consecutive x, y, z triples, 390,000 floats in all.
    /// </summary>
    private const int N = 130_000;

    private ShaderProgram _point = null!;
    private ShaderProgram _fill = null!;
    private ShaderProgram _blit = null!;
    private int _particleVao, _particleVbo, _quadVao;
    private RenderTarget _accum = null!;
    private float[] _pos = Array.Empty<float>();
    private Random _rng = new();
    private uint _seed;
    private int _attractor = -1;
    private bool _clearAccum;

    public string Id => "attractor";
    public string DisplayName => "Strange Attractor";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Choice("attractor", "Attractor", new[] { "Lorenz", "Aizawa", "Thomas", "Halvorsen" }, 0),
        EffectParam.Slider("trails", "Trail length", 0.5, 0.97, 0.9)
    };

    // Per-attractor iteration step at the 60 Hz design point.
    private static readonly float[] BaseDt = { 0.004f, 0.011f, 0.018f, 0.006f };
    /// <summary>
    /// Like BaseDt, Bound, Center and SeedRadius, this is indexed by attractor. All five arrays
    /// need four entries in the Choice order Lorenz, Aizawa, Thomas, Halvorsen.
    /// </summary>
    private static readonly float[] WorldScale = { 0.075f, 1.35f, 0.42f, 0.18f };
    /// <summary>
    /// Per-axis limit: a particle is reseeded when |x|, |y| or |z| exceeds it after a step.
    /// </summary>
    private static readonly float[] Bound = { 220f, 60f, 60f, 90f };
    // Center of each attractor's seeding region.
    private static readonly Vector3[] Center = {
        new(0f, 0f, 25f),
        new(0f, 0f, 0f),
        new(0f, 0f, 0f),
        new(-2.5f, -2.5f, -2.5f)
    };
    /// <summary>
    /// Half-width of the cube around Center that Reseed draws from. For Lorenz this seeds x in
    /// [-2.5, 2.5] and z in [22.5, 27.5].
    /// </summary>
    private static readonly float[] SeedRadius = { 2.5f, 0.4f, 2f, 2.5f };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        // Seeding the generator from the context seed gives the same initial particle cloud for a
        // given seed.
        _rng = new Random((int)context.Seed ^ 0x5151);
        _point = context.Shaders.Load("attractor.vert", "attractor.frag");
        _fill = context.Shaders.LoadFullscreen("fill.frag");
        _blit = context.Shaders.LoadFullscreen("blit.frag");

        _pos = new float[N * 3];
        _particleVbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, _particleVbo);
        // Allocates storage for all N positions without data; BufferSubData refills the whole
        // range each frame.
        GL.BufferData(BufferTarget.ArrayBuffer, _pos.Length * sizeof(float), IntPtr.Zero, BufferUsageHint.DynamicDraw);

        _particleVao = GL.GenVertexArray();
        GL.BindVertexArray(_particleVao);
        GL.EnableVertexAttribArray(0);
        // Attribute 0 reads three floats with a 12-byte stride, matching the xyz triples in _pos.
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 12, 0);
        GL.BindVertexArray(0);

        _quadVao = GL.GenVertexArray();

        _accum = new RenderTarget(1, 1); // replaced by Resize to actual texel size
        // Seeding Lorenz here and setting _attractor to 0 means a first frame that selects
        // attractor 0 does not reseed again.
        SeedAll(0);
        _attractor = 0;
    }

    public void Resize(int width, int height)
    {
        _accum.Resize(width, height);
        // The next frame clears the resized texture before fading into it.
        _clearAccum = true;
    }

    public void RenderFrame(in FrameInfo frame)
    {
        ReadSettings(in frame, out int att, out float fade, out float intensity);
        if (att != _attractor)
        {
            _attractor = att;
            SeedAll(att);
            // Clearing drops the old attractor's image instead of letting it fade out under the
            // new one.
            _clearAccum = true;
        }

        Simulate(att, frame);

        GL.BindBuffer(BufferTarget.ArrayBuffer, _particleVbo);
        GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, _pos.Length * sizeof(float), _pos);

        // Save the current framebuffer and viewport so they can be restored after the offscreen passes.
        int prevFbo = GL.GetInteger(GetPName.DrawFramebufferBinding);
        int[] prevViewport = new int[4];
        GL.GetInteger(GetPName.Viewport, prevViewport);

        _accum.BindForRender();
        GL.Disable(EnableCap.DepthTest);
        if (_clearAccum)
        {
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            _clearAccum = false;
        }

        // Fade: multiply the accumulated image by the fade factor.
        GL.Enable(EnableCap.Blend);
        // Zero/SrcColor blending computes destination × source, so drawing (fade, fade, fade, 1)
        // scales every color by fade. At 0.9 a point drops to about 0.35 of its brightness after
        // ten frames (0.9^10).
        GL.BlendFunc(BlendingFactorSrc.Zero, BlendingFactorDest.SrcColor);
        _fill.Use();
        _fill.Set("u_color", new Vector4(fade, fade, fade, 1f));
        GL.BindVertexArray(_quadVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);

        // One/One then adds the points on top of the faded image.
        GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);
        GL.Enable(EnableCap.ProgramPointSize);
        _point.Use();
        // Eye: slow orbit around the attractor.
        float orb = (float)frame.Time * 0.08f + (_seed % 17) * 0.37f;
        const float orbitR = 4.7f;
        _point.Set("u_eye", new Vector3(orbitR * MathF.Sin(orb), 1.7f, orbitR * MathF.Cos(orb)));
        _point.Set("u_center", Center[att]);
        // Falls back to 1 when the texture height is 0, which avoids a division by zero.
        _point.Set("u_aspect", _accum.Height == 0 ? 1f : (float)_accum.Width / _accum.Height);
        _point.Set("u_worldScale", WorldScale[att]);
        _point.Set("u_pointSize", 1.6f);
        _point.Set("u_time", (float)frame.Time);
        _point.Set("u_palette", Palettes.IndexOf(frame.Settings.Palette));
        _point.Set("u_intensity", intensity);

        GL.BindVertexArray(_particleVao);
        GL.DrawArrays(PrimitiveType.Points, 0, N);

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
        GL.Viewport(prevViewport[0], prevViewport[1], prevViewport[2], prevViewport[3]);

        // Composite accumulated brightness to screen.
        GL.Disable(EnableCap.Blend);
        _blit.Use();
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _accum.ColorTexture);
        _blit.Set("u_tex", 0);
        GL.BindVertexArray(_quadVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    private static void ReadSettings(in FrameInfo frame, out int attractor, out float fade, out float intensity)
    {
        var settings = frame.Settings;
        // The value is clamped to 0–3, so Simulate's default branch only handles Halvorsen. The
        // literal effect id matches Id, which this static method cannot read.
        attractor = Math.Clamp((int)Math.Round(settings.GetParam("attractor", "attractor", 0)), 0, 3);
        fade = (float)settings.GetParam("attractor", "trails", 0.9); // higher = longer trails
        // For example, brightness 1.0 gives intensity 0.34.
        intensity = 0.34f * settings.Brightness;
    }

    /// <summary>
    /// Advances the selected attractor one frame-rate-scaled Euler step, reseeds any particle that
    /// left the bounded region or became non-finite, and recycles a few random particles.
    /// </summary>
    private void Simulate(int att, in FrameInfo frame)
    {
        // Steps scale with frame time relative to 60 Hz. A Dt of 1/30 s gives 2.0, and the clamp
        // limits a long stall to 3× and a very short frame to 0.1×.
        float tScale = Math.Clamp(frame.Dt / (1f / 60f), 0.1f, 3f);
        // For example, Lorenz at 30 Hz steps by 0.004 × 2 = 0.008.
        float dt = BaseDt[att] * tScale;
        // A breathing phase in [-1, 1], shared by all particles, with a period of about 125.7 s
        // (2π / 0.05).
        float breathe = MathF.Sin((float)frame.Time * 0.05f);

        for (int i = 0; i < N; i++)
        {
            int k = i * 3;
            float x = _pos[k], y = _pos[k + 1], z = _pos[k + 2];
            float dx, dy, dz;

            switch (att)
            {
                case 0: // Lorenz: slow rho breathing
                {
                    // As breathe goes from -1 to 1, rho swings from 22 to 34.
                    float sigma = 10f, rho = 28f + 6f * breathe, beta = 2.6667f;
                    dx = sigma * (y - x);
                    dy = x * (rho - z) - y;
                    dz = x * y - beta * z;
                    break;
                }
                case 1: // Aizawa: fixed coefficients
                {
                    float a = 0.95f;
                    float b = 0.7f;
                    float c = 0.6f;
                    float d = 3.5f;
                    float e = 0.25f;
                    float f = 0.1f;
                    dx = (z - b) * x - d * y;
                    dy = d * x + (z - b) * y;
                    dz = c + a * z - z * z * z / 3f - (x * x + y * y) * (1f + e * z) + f * z * x * x * x;
                    break;
                }
                case 2: // Thomas: cyclically symmetric, slow b breathing
                {
                    // b ranges from 0.238 down to 0.178 as breathe rises from -1 to 1.
                    float b = 0.208f - 0.03f * breathe;
                    dx = MathF.Sin(y) - b * x;
                    dy = MathF.Sin(z) - b * y;
                    dz = MathF.Sin(x) - b * z;
                    break;
                }
                default: // 3 = Halvorsen, a = 1.4 with +/-0.25 breathing
                {
                    // a ranges over [1.15, 1.65].
                    float a = 1.4f + 0.25f * breathe;
                    dx = -a * x - 4f * y - 4f * z - y * y;
                    dy = -a * y - 4f * z - 4f * x - z * z;
                    dz = -a * z - 4f * x - 4f * y - x * x;
                    break;
                }
            }

            // Forward Euler: the derivative at the old point times dt.
            x += dx * dt;
            y += dy * dt;
            z += dz * dt;

            // The sum is NaN or infinite whenever any coordinate is, so one test covers all three.
            // A particle that fails keeps none of this step.
            if (float.IsNaN(x + y + z) || float.IsInfinity(x + y + z) ||
                MathF.Abs(x) > Bound[att] || MathF.Abs(y) > Bound[att] || MathF.Abs(z) > Bound[att])
            {
                Reseed(att, k);
            }
            else
            {
                _pos[k] = x;
                _pos[k + 1] = y;
                _pos[k + 2] = z;
            }
        }

        // Sparse recycle keeps the attractor circulating.
        int recycle = 43;
        for (int i = 0; i < recycle; i++)
            Reseed(att, _rng.Next(N) * 3);
    }

    private void SeedAll(int att)
    {
        // Overwrites every triple, so nothing from the previous attractor remains.
        for (int i = 0; i < N; i++)
            Reseed(att, i * 3);
    }

    private void Reseed(int att, int k)
    {
        var c = Center[att];
        float r = SeedRadius[att];
        // NextDouble × 2 − 1 lies in [-1, 1), so each coordinate lands within r of the center on
        // its axis.
        _pos[k] = c.X + (float)(_rng.NextDouble() * 2 - 1) * r;
        _pos[k + 1] = c.Y + (float)(_rng.NextDouble() * 2 - 1) * r;
        _pos[k + 2] = c.Z + (float)(_rng.NextDouble() * 2 - 1) * r;
    }

    public void Dispose()
    {
        _point?.Dispose();
        _fill?.Dispose();
        _blit?.Dispose();
        _accum?.Dispose();
        // A zero handle means the object was never created, so it is skipped.
        if (_particleVbo != 0) GL.DeleteBuffer(_particleVbo);
        if (_particleVao != 0) GL.DeleteVertexArray(_particleVao);
        if (_quadVao != 0) GL.DeleteVertexArray(_quadVao);
    }
}

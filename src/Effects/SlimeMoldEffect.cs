/*
 * Simulates a Physarum-like agent network on the GPU with two ping-pong pairs. One is a fixed
 * 512x512 float texture in which each texel is one agent; the other is a trail map sized from the
 * window and capped at SimCap. Each frame, agents move by reading their own state and the trail.
 * Then the trail is decayed and diffused, and one point per agent is splatted into that same write
 * target before the trail swaps. Finally the trail is drawn through the palette. A pending flag,
 * set at start and by every Resize, rewrites all agents and clears both trail textures.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK;
using TorroNex.Core;
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>
/// Physarum-style agent simulation on the GPU.
///
/// ARCHITECTURE (all on the GPU, fixed work regardless of resolution):
///   - agent texture (fixed size 512x512): each texel = one agent
///   - trail map (capped screen size): ping-ponged RGBA16f, pheromone + decay
///   - pass 1: each agent senses the trail, turns and moves
///   - pass 2: the trail map is diffused/decayed, then every agent is
///     point-splatted into it additively
///   - display: the trail map through the shared palette
/// </summary>
public sealed class SlimeMoldEffect : IEffect
{
    private const int AgentW = 512;
    private const int AgentH = 512; // 262,144 agents
    /// <summary>
    /// 262,144 agents, which is also the number of points drawn in the deposit pass.
    /// </summary>
    private const int AgentCount = AgentW * AgentH;
    private const int SimCap = 720; // never simulate above 720 in the longer dimension

    private ShaderProgram _agent = null!;
    private ShaderProgram _deposit = null!;
    private ShaderProgram _trail = null!;
    private ShaderProgram _display = null!;
    private PingPongTarget _agents = null!;
    private PingPongTarget _trailMap = null!;
    private int _quadVao;
    private uint _seed;
    private bool _seedPending = true;

    public string Id => "slime";
    public string DisplayName => "Slime Mold";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("speed", "Agent speed", 0.4, 2.0, 1.0),
        EffectParam.Slider("scale", "Network scale", 0.5, 2.0, 1.0)
    };

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _agent = context.Shaders.LoadFullscreen("slime_agent.frag");
        _deposit = context.Shaders.Load("slime_deposit.vert", "slime_deposit.frag");
        _trail = context.Shaders.LoadFullscreen("slime_trail.frag");
        _display = context.Shaders.LoadFullscreen("slime_display.frag");
        _quadVao = GL.GenVertexArray();

        // Agent state uses full 32-bit floats; the trail map uses half floats.
        _agents = new PingPongTarget(AgentW, AgentH, PixelInternalFormat.Rgba32f, PixelFormat.Rgba, PixelType.Float, false, false);
        _trailMap = new PingPongTarget(SimCap, SimCap, PixelInternalFormat.Rgba16f, PixelFormat.Rgba, PixelType.Float, true, true);
    }

    public void Resize(int width, int height)
    {
        int w = width;
        int h = height;
        int longer = Math.Max(w, h);
        if (longer > SimCap) // cap the trail-map lattice; never simulate above SimCap
        {
            // Uses the same aspect-preserving cap as the reaction-diffusion lattice: 1920x1080
            // gives s = 0.375 and a 720x405 trail map. The agent texture keeps its fixed size.
            float s = (float)SimCap / longer;
            w = Math.Max(1, (int)(width * s));
            h = Math.Max(1, (int)(height * s));
        }
        _trailMap.Resize(w, h);
        // Any resize reseeds the agents and clears the trail at its new size.
        _seedPending = true;
    }

    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        // Both values are linear in their sliders. Speed 2.0 gives 0.0032, and scale 0.5 gives a
        // sensor distance of 0.006.
        float speed = 0.0016f * (float)settings.GetParam(Id, "speed", 1.0);
        float sensorDist = 0.012f * (float)settings.GetParam(Id, "scale", 1.0);

        var trailTexel = new Vector2(1f / _trailMap.Width, 1f / _trailMap.Height);

        int prevFbo = GL.GetInteger(GetPName.DrawFramebufferBinding);
        int[] prevViewport = new int[4];
        GL.GetInteger(GetPName.Viewport, prevViewport);
        GL.Disable(EnableCap.DepthTest);

        GL.BindVertexArray(_quadVao);

        if (_seedPending)
        {
            _agents.BindWrite();
            _agent.Use();
            _agent.Set("u_init", 1);
            _agent.Set("u_seed", (_seed & 0xFFFF) / 65535f);
            GL.Disable(EnableCap.Blend);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            _agents.Swap();
            // Both trail textures are cleared, so no old trail survives the reseed, whichever one
            // is read next.
            _trailMap.ClearBoth(0f, 0f, 0f, 1f);
            _seedPending = false;
        }

        // Pass 1: sense, turn and move each agent.
        _agents.BindWrite();
        // With blending off, the agent pass replaces the previous agent state instead of adding to
        // it.
        GL.Disable(EnableCap.Blend);
        _agent.Use();
        _agent.Set("u_init", 0);
        _agent.Set("u_time", (float)frame.Time);
        _agent.Set("u_speed", speed);
        _agent.Set("u_sensorAngle", 0.45f); // ~25.8 degrees
        _agent.Set("u_sensorDist", sensorDist);
        _agent.Set("u_turn", 0.38f);            // ~21.8 degrees
        // Unit 0 holds the agents' previous state, and unit 1 holds the trail as it stood after
        // the last frame.
        BindTex(0, _agents.ReadTexture);
        _agent.Set("u_agents", 0);
        BindTex(1, _trailMap.ReadTexture);
        _agent.Set("u_trail", 1);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        // After this swap, the agent ReadTexture holds the moved agents, and the deposit pass
        // below reads them.
        _agents.Swap();

        // Pass 2: decay/diffuse the trail map, then additively deposit one point per agent.
        _trailMap.BindWrite();
        GL.Disable(EnableCap.Blend);
        _trail.Use();
        _trail.Set("u_texel", trailTexel);
        _trail.Set("u_decay", 0.93f);
        BindTex(0, _trailMap.ReadTexture);
        _trail.Set("u_trail", 0);
        // The decayed trail goes into the write target without a swap, so the deposit points blend
        // on top of it in the same texture.
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);

        GL.Enable(EnableCap.Blend);
        // One/One blending sums every point's output, so agents landing on the same texel add up
        // instead of overwriting each other.
        GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);
        GL.Enable(EnableCap.ProgramPointSize);
        _deposit.Use();
        _deposit.Set("u_agentW", AgentW);
        _deposit.Set("u_pointSize", 1f);
        _deposit.Set("u_deposit", 0.16f);
        BindTex(0, _agents.ReadTexture);
        _deposit.Set("u_agents", 0);
        // Draws one point per agent, AgentCount in all. The bound vertex array has no buffers
        // attached.
        GL.DrawArrays(PrimitiveType.Points, 0, AgentCount);
        // Blending is turned off again so the display pass and the next frame's agent and trail
        // passes overwrite their targets.
        GL.Disable(EnableCap.Blend);
        // The swap happens only after both decay and deposits are written, so the next frame's
        // agent pass and this display pass see the two combined.
        _trailMap.Swap();

        // Display
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, prevFbo);
        GL.Viewport(prevViewport[0], prevViewport[1], prevViewport[2], prevViewport[3]);

        _display.Use();
        BindTex(0, _trailMap.ReadTexture);
        _display.Set("u_trail", 0);
        _display.Set("u_palette", Palettes.IndexOf(settings.Palette));
        _display.Set("u_brightness", settings.Brightness);
        _display.Set("u_time", (float)frame.Time);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    private static void BindTex(int unit, int tex)
    {
        // Texture-unit enum values are consecutive, so Texture0 + unit selects a unit by its
        // index.
        GL.ActiveTexture(TextureUnit.Texture0 + unit);
        GL.BindTexture(TextureTarget.Texture2D, tex);
    }

    public void Dispose()
    {
        // The null checks let Dispose run even when Initialize never completed.
        _agent?.Dispose();
        _deposit?.Dispose();
        _trail?.Dispose();
        _display?.Dispose();
        _agents?.Dispose();
        _trailMap?.Dispose();
        if (_quadVao != 0) GL.DeleteVertexArray(_quadVao);
    }
}

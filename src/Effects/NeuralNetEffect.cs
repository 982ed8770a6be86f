using System;
using System.Collections.Generic;
using TorroNex.Core;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;
using OpenTK;

namespace TorroNex.Effects;

/// <summary>
/// A layered neural network: 7 parallel layer discs x 16 nodes = 112 nodes,
/// each node linked to its 3 nearest nodes in the next layer (288 edges).
/// Nodes are drawn as point sprites, edges as lines, and travelling signals as
/// point sprites along the edges.
///
/// The structure (edges + nodes) is rendered into one texture each frame; the
/// signals are accumulated into a second texture whose previous contents are
/// darkened by a gray multiply fill every frame, so moving signals leave
/// fading trails. Both textures are then composited into the caller's
/// framebuffer.
/// </summary>
public sealed class NeuralNetEffect : IEffect
{
    private const int Layers = 7;
    private const int NodesPerLayer = 16;
    /// <summary>
    /// Must equal Layers * NodesPerLayer (7 * 16); node arrays and the node draw call are sized
    /// from this constant, not from the product.
    /// </summary>
    private const int NodeCount = 112;
    /// <summary>
    /// Must not exceed NodesPerLayer, or each node gets fewer than 3 edges and the count of 288 no
    /// longer holds.
    /// </summary>
    private const int EdgesPerNode = 3;
    private const float DiscR = 1.5f;
    /// <summary>
    /// The layers run from -2.2 to +2.2. BuildGeometry hard-codes -2.2 as the start, so changing
    /// this value alone moves the stack off-centre.
    /// </summary>
    private const float ZSpan = 4.4f;

    public string Id => "neural";
    public string DisplayName => "Neural Network";

    public IReadOnlyList<EffectParam> Parameters { get; } = new[]
    {
        EffectParam.Slider("speed", "Signal speed", 0.3, 2.5, 1.0),
        EffectParam.Slider("orbit", "Orbit speed", 0.0, 2.0, 1.0),
    };

    private ShaderProgram _node = null!, _edge = null!, _signal = null!, _fill = null!, _blit = null!;
    private int _nodeVao, _nodeVbo, _edgeVao, _edgeVbo, _sigVao, _sigVbo, _quadVao;
    private RenderTarget _struct = null!, _sig = null!;
    private int _edgeCount;
    /// <summary>
    /// True until the signal texture has been cleared once; the trail pass otherwise fades whatever
    /// the new buffer held.
    /// </summary>
    private bool _clear = true;
    private uint _seed;

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _node = context.Shaders.Load("neural_node.vert", "neural_node.frag");
        _edge = context.Shaders.Load("neural_edge.vert", "neural_edge.frag");
        _signal = context.Shaders.Load("neural_signal.vert", "neural_signal.frag");
        _fill = context.Shaders.LoadFullscreen("fill.frag");
        _blit = context.Shaders.LoadFullscreen("blit.frag");
        _quadVao = GL.GenVertexArray();
        // 1x1 placeholders; real sizes come from Resize.
        _struct = new RenderTarget(1, 1);
        _sig = new RenderTarget(1, 1);
        BuildGeometry();
    }

    public void Resize(int width, int height)
    {
        _struct.Resize(width, height);
        _sig.Resize(width, height);
        // The targets are reallocated, so the old trail history is gone and the signal texture
        // must be cleared before its next fade.
        _clear = true; // fresh buffers (cleared to black)
    }

    public void RenderFrame(in FrameInfo frame)
    {
        var s = frame.Settings;
        // Guards against dividing by zero if a frame is drawn before Resize has given the targets
        // a size.
        float aspect = _struct.Height == 0 ? 1f : (float)_struct.Width / _struct.Height;
        float bright = s.Brightness;
        float speed = 0.22f * (float)s.GetParam(Id, "speed", 1.0);
        float orbit = (float)s.GetParam(Id, "orbit", 1.0);
        int pal = Palettes.IndexOf(s.Palette);
        // Point sprite sizes in framebuffer pixels, proportional to the target height.
        float nodePointPx = _struct.Height * 0.09f;
        // Example: at a height of 1080 this gives about 97 px node sprites and 63 px signal
        // sprites, so sprite size follows resolution.
        float sigPointPx = _struct.Height * 0.058f;
        // The seed adds a fixed starting angle of (seed % 17) * 0.31, which is 0 to about 4.96
        // radians; an orbit value of 0 freezes the horizontal rotation at that angle.
        float t = (float)frame.Time * 0.06f * orbit + (_seed % 17) * 0.31f;
        const float R = 5.4f;
        var eye = new Vector3(R * MathF.Sin(t),
            1.5f * MathF.Sin((float)frame.Time * 0.045f), R * MathF.Cos(t));

        // Save the caller's framebuffer and viewport so they can be restored
        // for the composite pass; depth testing stays off for all passes.
        int savedFbo = GL.GetInteger(GetPName.FramebufferBinding);
        int[] savedView = new int[4];
        GL.GetInteger(GetPName.Viewport, savedView);
        // The passes rely on draw order and additive blending rather than depth, so a depth test
        // left on by the caller would drop fragments.
        GL.Disable(EnableCap.DepthTest);

        // ---- PASS 1: structure -> structure texture (additive edges, then nodes) ---
        _struct.BindForRender();
        GL.ClearColor(0, 0, 0, 1);
        GL.Clear(ClearBufferMask.ColorBufferBit);
        GL.Enable(EnableCap.Blend);
        // With additive blending the edges and nodes can be drawn in any order, and overlapping
        // glow sums up and can saturate toward white.
        GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One); // additive
        _edge.Use();
        _edge.Set("u_eye", eye);
        _edge.Set("u_aspect", aspect);
        _edge.Set("u_palette", pal);
        _edge.Set("u_intensity", 0.17f * bright);
        GL.LineWidth(1.4f);
        GL.BindVertexArray(_edgeVao);
        GL.DrawArrays(PrimitiveType.Lines, 0, _edgeCount * 2);
        // Lets the vertex shaders set gl_PointSize from u_pointSize; without it the sprites draw
        // at the fixed point size.
        GL.Enable(EnableCap.ProgramPointSize);
        _node.Use();
        _node.Set("u_eye", eye);
        _node.Set("u_aspect", aspect);
        _node.Set("u_pointSize", nodePointPx);
        _node.Set("u_time", (float)frame.Time);
        _node.Set("u_wave", DiscR);
        _node.Set("u_palette", pal);
        _node.Set("u_intensity", 0.62f * bright);
        GL.BindVertexArray(_nodeVao);
        GL.DrawArrays(PrimitiveType.Points, 0, NodeCount);

        // ---- PASS 2: signals -> signal texture (persistent, fading trails) ----
        _sig.BindForRender();
        if (_clear)
        {
            GL.ClearColor(0, 0, 0, 1);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            _clear = false;
        }

        // Multiply the previous contents by the gray fill color.
        GL.BlendFunc(BlendingFactorSrc.Zero, BlendingFactorDest.SrcColor);
        _fill.Use();
        _fill.Set("u_color", new Vector4(0.72f, 0.72f, 0.72f, 1f));
        GL.BindVertexArray(_quadVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3); // gray multiply fill

        GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One); // additive signals
        _signal.Use();
        _signal.Set("u_eye", eye);
        _signal.Set("u_aspect", aspect);
        _signal.Set("u_time", (float)frame.Time);
        _signal.Set("u_pointSize", sigPointPx);
        _signal.Set("u_speed", speed);
        _signal.Set("u_palette", pal);
        _signal.Set("u_intensity", 0.82f * bright);
        GL.BindVertexArray(_sigVao);
        // One point per edge: each edge carries a single signal.
        GL.DrawArrays(PrimitiveType.Points, 0, _edgeCount);

        // ---- PASS 3: composite both into the caller's framebuffer -----------------
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, savedFbo);
        GL.Viewport(savedView[0], savedView[1], savedView[2], savedView[3]);
        GL.BindVertexArray(_quadVao);
        // The structure pass is copied opaquely, replacing what the caller's framebuffer held; the
        // signals are then added on top.
        GL.Disable(EnableCap.Blend);
        _blit.Use();
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _struct.ColorTexture);
        _blit.Set("u_tex", 0);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);
        GL.BindTexture(TextureTarget.Texture2D, _sig.ColorTexture);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        // Leaves blending off and a texture bound on unit 0; the caller's other GL state is not
        // restored.
        GL.Disable(EnableCap.Blend);
    }

    // ------------------------------------------------------------------
    // Geometry: the layer discs + 3-nearest edges to the next layer.
    // ------------------------------------------------------------------

    private void BuildGeometry()
    {
        // Seeded from the effect seed, so the layout repeats for the same seed. Adding, removing
        // or reordering NextDouble calls changes every layout.
        var rng = new Random((int)_seed ^ 0x4E37);
        var nodes = new Vector3[NodeCount];
        var phase = new float[NodeCount];
        for (int l = 0; l < Layers; l++)
        {
            // per-layer z spread evenly over ZSpan, centred on 0.
            float z = -2.2f + ZSpan * l / (Layers - 1f);
            // Layer phase runs 0..1 from first to last layer.
            float ph = l / (float)(Layers - 1);
            for (int i = 0; i < NodesPerLayer; i++)
            {
                int k = l * NodesPerLayer + i;
                // The square root spreads the nodes evenly over the disc area. i = 0 gives radius
                // about 0.27 and i = 15 about 1.48.
                float r = DiscR * MathF.Sqrt((i + 0.5f) / NodesPerLayer); // area-uniform radius
                // 2.3999631 rad is the golden angle (about 137.5°). The per-layer 0.7 offset
                // rotates each disc so the layers don't line up.
                float th = i * 2.3999631f + l * 0.7f; // golden angle
                float wx = (float)(rng.NextDouble() * 2 - 1) * 0.1f;
                float wy = (float)(rng.NextDouble() * 2 - 1) * 0.1f;
                // The z jitter of ±0.16 is small against the layer spacing of about 0.73, so
                // layers never overlap.
                float wz = (float)(rng.NextDouble() * 2 - 1) * 0.16f;
                nodes[k] = new Vector3(r * MathF.Cos(th) + wx, r * MathF.Sin(th) + wy, z + wz);
                phase[k] = ph;
            }
        }

        var edges = new List<(int a, int b)>();
        // Edges only go from each layer to the next; the last layer is only ever a target.
        for (int l = 0; l < Layers - 1; l++)
        {
            for (int i = 0; i < NodesPerLayer; i++)
            {
                int a = l * NodesPerLayer + i;
                var d = new List<(float d2, int b)>();
                for (int j = 0; j < NodesPerLayer; j++)
                {
                    int b = (l + 1) * NodesPerLayer + j;
                    float dx = nodes[a].X - nodes[b].X, dy = nodes[a].Y - nodes[b].Y;
                    // Distance uses X and Y only, since z is nearly constant within a layer.
                    // Squared distance is enough for ordering.
                    d.Add((dx * dx + dy * dy, b));
                }
                // List.Sort is not stable, so equal distances may pick either node; exact ties are
                // unlikely with the random jitter.
                d.Sort((p, q) => p.d2.CompareTo(q.d2));
                for (int k = 0; k < EdgesPerNode && k < d.Count; k++)
                    edges.Add((a, d[k].b));
            }
        }
        _edgeCount = edges.Count; // 6*16*3 = 288

        // Node VBO: vec4 (position, layer phase) at attribute 0.
        var nd = new float[NodeCount * 4];
        for (int n = 0; n < NodeCount; n++)
        {
            nd[n * 4] = nodes[n].X;
            nd[n * 4 + 1] = nodes[n].Y;
            nd[n * 4 + 2] = nodes[n].Z;
            nd[n * 4 + 3] = phase[n];
        }
        (_nodeVao, _nodeVbo) = UploadVec4(nd);

        // Two vertices per edge, each a vec4 (position, phase), for GL_LINES.
        var ed = new float[_edgeCount * 2 * 4];
        for (int e = 0; e < _edgeCount; e++)
        {
            WriteVec4(ed, e * 2 * 4, nodes[edges[e].a], phase[edges[e].a]);
            WriteVec4(ed, (e * 2 + 1) * 4, nodes[edges[e].b], phase[edges[e].b]);
        }
        (_edgeVao, _edgeVbo) = UploadVec4(ed);

        // Travelling signals: one point per edge carrying the source position
        // with a per-edge random value, and the target position with the
        // source node's phase.
        var sg = new float[_edgeCount * 8];
        for (int e = 0; e < _edgeCount; e++)
        {
            // A sine hash giving a value in [0, 1) that depends only on the edge index, not the
            // seed.
            float r = Frac(MathF.Sin(e * 12.9898f) * 43758.5453f); // per-edge (deterministic) seed
            WriteVec4(sg, e * 8, nodes[edges[e].a], r);
            // The target vertex carries the source node's phase, so a signal is timed by the layer
            // it leaves.
            WriteVec4(sg, e * 8 + 4, nodes[edges[e].b], phase[edges[e].a]);
        }
        (_sigVao, _sigVbo) = UploadSignals(sg);
    }

    private static void WriteVec4(float[] dst, int off, Vector3 p, float w)
    {
        dst[off] = p.X; dst[off + 1] = p.Y; dst[off + 2] = p.Z; dst[off + 3] = w;
    }

    /// <summary>
    /// Fractional part, always in [0, 1), including for negative input.
    /// </summary>
    private static float Frac(float v) => v - MathF.Floor(v);

    private static (int vao, int vbo) UploadVec4(float[] data)
    {
        int vbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.StaticDraw);
        int vao = GL.GenVertexArray();
        GL.BindVertexArray(vao);
        GL.EnableVertexAttribArray(0);
        // Stride 16 is one tightly packed vec4 per vertex.
        GL.VertexAttribPointer(0, 4, VertexAttribPointerType.Float, false, 16, 0);
        GL.BindVertexArray(0);
        return (vao, vbo);
    }

    private static (int vao, int vbo) UploadSignals(float[] data)
    {
        int vbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.StaticDraw);
        int vao = GL.GenVertexArray();
        GL.BindVertexArray(vao);
        GL.EnableVertexAttribArray(0);
        // Stride 32 is two vec4s per signal point, matching the 8 floats written per edge.
        GL.VertexAttribPointer(0, 4, VertexAttribPointerType.Float, false, 32, 0); // source position + random
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, 32, 16); // target position + phase
        GL.BindVertexArray(0);
        return (vao, vbo);
    }

    public void Dispose()
    {
        _node?.Dispose();
        _edge?.Dispose();
        _signal?.Dispose();
        _fill?.Dispose();
        _blit?.Dispose();
        _struct?.Dispose();
        _sig?.Dispose();
        // Ids are zero if Initialize never ran or failed before creating them.
        foreach (int b in new[] { _nodeVbo, _edgeVbo, _sigVbo })
            if (b != 0) GL.DeleteBuffer(b);
        foreach (int v in new[] { _nodeVao, _edgeVao, _sigVao, _quadVao })
            if (v != 0) GL.DeleteVertexArray(v);
    }
}

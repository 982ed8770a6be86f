using System;
using System.Collections.Generic;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;
using OpenTK;

namespace TorroNex.Effects;

/// <summary>
/// L-system plant growth. The plant builds branch by branch at its size (segments are
/// drawn additively into an accumulation target, which holds the finished plant), holds
/// briefly, then melts away and the next species grows.
/// </summary>
public sealed class BioGrowthEffect : IEffect
{
    /// <summary>
    /// Draws the plant's segments as lines, with per-vertex height for the shader.
    /// </summary>
    private ShaderProgram _lines = null!;
    private ShaderProgram _fill = null!;
    private ShaderProgram _blit = null!;
    /// <summary>
    /// _vbo holds the built plant as two vertices per segment, each vertex three floats: x, y and
    /// normalised height.
    /// </summary>
    private int _vao, _vbo;
    private int _quadVao;
    private RenderTarget _accum = null!;
    private uint _seed;
    private bool _clearAccum;
    private int _segmentCount;
    private float _fitScale;
    /// <summary>
    /// Grown only, never shrunk, so a smaller plant reuses the larger array and only the first
    /// _segmentCount * 6 floats are valid.
    /// </summary>
    private float[] _verts = Array.Empty<float>();
    /// <summary>
    /// -1 forces a build on the first frame, since no species index is negative.
    /// </summary>
    private int _builtSpecies = -1;

    public string Id => "bio";
    public string DisplayName => "Bio-Growth";

    public IReadOnlyList<EffectParam> Parameters { get; } =
    [
        EffectParam.Slider("growthSpeed", "Growth speed", 0.3, 2.5, 1.0),
        // 0 = cycle through all plants, 1-4 = pin to that species
        EffectParam.Choice("species", "Species", new[] { "Cycle all", "Fractal plant", "Bush", "Seaweed", "Twig" }, 0),
    ];

    /// <summary>The pool of plants the cycle draws from (shared). All flat classic L-systems.</summary>
    private static readonly Species[] AllSpecies =
    [
        new("X", new Dictionary<char, string> { ['X'] = "F+[[X]-X]-F[-FX]+X", ['F'] = "FF" }, 25f, 5),
        new("F", new Dictionary<char, string> { ['F'] = "FF+[+F-F-F]-[-F+F+F]" }, 22.5f, 4),
        new("F", new Dictionary<char, string> { ['F'] = "F[+F]F[-F]F" }, 25f, 4),
        new("F", new Dictionary<char, string> { ['F'] = "F[+F]F[-F][F]" }, 20f, 5),
    ];
    private sealed record Species(string Axiom, Dictionary<char, string> Rules, float AngleDeg, int Iterations);

    // timeline in seconds (at growth speed 1): grow, hold, then dissolve
    private const float Grow = 11f, Hold = 4f, Dissolve = 4.5f;
    /// <summary>
    /// 19.5 seconds at speed 1; at growth speed 2 the whole cycle takes 9.75 seconds of frame time.
    /// </summary>
    private const float Cycle = Grow + Hold + Dissolve;
    // the cycle the current plant was built for; a new cycle rebuilds it even if the species repeats
    private int _builtCycleIndex = -1;

    public void Initialize(EffectContext context)
    {
        _seed = context.Seed;
        _lines = context.Shaders.Load("lsystem.vert", "wire.frag");
        _fill = context.Shaders.LoadFullscreen("fill.frag");
        _blit = context.Shaders.LoadFullscreen("blit.frag");

        _vbo = GL.GenBuffer();
        _vao = GL.GenVertexArray();
        GL.BindVertexArray(_vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.EnableVertexAttribArray(0);
        // Stride 12 bytes is three floats: position at offset 0, height at offset 8, matching the
        // layout BuildTurtle writes.
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 12, 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 1, VertexAttribPointerType.Float, false, 12, 8);
        GL.BindVertexArray(0);

        _quadVao = GL.GenVertexArray();
        // Starts at 1x1 and only gets its real size when Resize is called.
        _accum = new RenderTarget(1, 1);
    }

    public void Resize(int width, int height)
    {
        _accum.Resize(width, height);
        // Resizing leaves the accumulation contents undefined, so the next frame clears it.
        _clearAccum = true;
    }


    public void RenderFrame(in FrameInfo frame)
    {
        var settings = frame.Settings;
        float speed = (float)settings.GetParam(Id, "growthSpeed", 1.0);
        int pinned = (int)Math.Round(settings.GetParam(Id, "species", 0.0));

        double t = frame.Time * speed;
        // Example: t = 40 at speed 1 gives cycle 2 and e = 1, one second into growing the third
        // plant.
        int cycleIndex = (int)(t / Cycle);
        float e = (float)(t - cycleIndex * (double)Cycle);
        // which plant this cycle: pinned one, or a seed-offset rotation through them
        int sp = pinned > 0
            ? (pinned - 1) % AllSpecies.Length
            : (cycleIndex + (int)(_seed % (uint)AllSpecies.Length)) % AllSpecies.Length;
        // A new cycle rebuilds even when the same species is pinned, so the plant regrows from
        // nothing after each dissolve.
        if (sp != _builtSpecies || cycleIndex != _builtCycleIndex)
        {
            BuildSpecies(AllSpecies[sp]);
            _builtSpecies = sp;
            _builtCycleIndex = cycleIndex;
            _clearAccum = true;
        }

        // Past Grow this stays at 1, so hold and dissolve keep the full plant's count.
        float progress = Math.Clamp(e / Grow, 0f, 1f);   // segments placed
        bool dissolving = e > Grow + Hold;               // dissolving → next plant
        // Example: 10,000 segments at e = 5.5 gives progress 0.5 and 5,000 segments drawn.
        int drawCount = (int)(_segmentCount * progress);

        // The decay factor is applied every frame, so lines drawn earlier fade; 0.9 during
        // dissolve lets the plant melt away with nothing added.
        float streakAlpha = dissolving ? 0.9f : 0.82f;
        // subtle wind sway (applied in the shader)
        float sway = 0.05f * MathF.Sin((float)frame.Time * 0.6f + _seed % 7);

        // remember the saver's framebuffer and viewport to restore after the offscreen pass
        int fbo = GL.GetInteger(GetPName.DrawFramebufferBinding);
        var viewport = new int[4];
        GL.GetInteger(GetPName.Viewport, viewport);

        _accum.BindForRender();
        GL.Disable(EnableCap.DepthTest);
        if (_clearAccum)
        {
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            _clearAccum = false;
        }

        // decay: multiply the accumulation by the fill colour
        GL.Enable(EnableCap.Blend);
        // Zero, SrcColor gives dst = dst * fill colour, which multiplies the accumulation down by
        // streakAlpha.
        GL.BlendFunc(BlendingFactorSrc.Zero, BlendingFactorDest.SrcColor);
        _fill.Use();
        _fill.Set("u_color", new Vector4(streakAlpha, streakAlpha, streakAlpha, 1f));
        GL.BindVertexArray(_quadVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);

        // add the grown segments; dissolve phase adds nothing
        if (!dissolving && drawCount > 0)
        {
            // Additive blending, so the redrawn segments saturate against the decay and
            // overlapping branches brighten.
            GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.One);
            GL.LineWidth(1.5f);   // slightly thicker strokes so the plant reads
            _lines.Use();
            _lines.Set("u_sway", sway);
            _lines.Set("u_scale", _fitScale);
            _lines.Set("u_aspect", _accum.Height == 0 ? 1f : (float)_accum.Width / _accum.Height);
            _lines.Set("u_offset", new Vector2(0f, -0.05f));
            _lines.Set("u_palette", Palettes.IndexOf(settings.Palette));
            _lines.Set("u_intensity", 0.5f * settings.Brightness);
            GL.BindVertexArray(_vao);
            // Two vertices per segment, so the first drawCount segments in build order are drawn.
            GL.DrawArrays(PrimitiveType.Lines, 0, drawCount * 2);
        }

        // present the accumulated plant to the saver back buffer
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        // Restoring the viewport is paired with restoring the framebuffer; the blit must cover the
        // saver's full back buffer.
        GL.Viewport(viewport[0], viewport[1], viewport[2], viewport[3]);
        GL.Disable(EnableCap.Blend);
        _blit.Use();
        GL.ActiveTexture(TextureUnit.Texture0);
        GL.BindTexture(TextureTarget.Texture2D, _accum.ColorTexture);
        _blit.Set("u_tex", 0);
        GL.BindVertexArray(_quadVao);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
    }

    private void BuildSpecies(Species species)
    {
        // BuildTurtle sets _segmentCount and _verts, which the upload below reads.
        string commands = Expand(species);
        BuildTurtle(commands, species.AngleDeg);

        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, _verts.Length * sizeof(float), _verts, BufferUsageHint.StaticDraw);
    }

    private static string Expand(Species sp)
    {
        string current = sp.Axiom;
        for (int i = 0; i < sp.Iterations; i++)
        {
            // Capacity is capped at 350,000 so the first guess never reserves more than the
            // expansion budget.
            var sb = new System.Text.StringBuilder(Math.Min(current.Length * 3, 350_000));
            foreach (char c in current)
            {
                // Characters with no rule, such as X, '+', '-' and brackets, are copied through
                // unchanged.
                if (sp.Rules.TryGetValue(c, out var rep)) sb.Append(rep);
                else sb.Append(c);
            }
            current = sb.ToString();
            // safety cap — stop expanding past a segment budget
            if (current.Length >= 350_000) break;
        }
        return current;
    }

    private void BuildTurtle(string commands, float angleDeg)
    {
        float ang = MathHelper.DegreesToRadians(angleDeg);
        // Saves the position and heading at each '[' so that ']' resumes the parent branch.
        var stack = new Stack<(float x, float y, float dir)>();
        // turtle starts at (0,0) heading straight up (+y); fit-to-frame below
        // rescales the whole thing so branches never leave the screen
        float x = 0f, y = 0f, dir = MathHelper.PiOver2;

        // build SEGMENT endpoints as we go, then rescale them to fit the frame;
        // pts stores [x0,y0,x1,y1] per segment, consumed as one LINE each
        var pts = new List<float>(commands.Length);
        // Bounds start at the origin, so the base is always inside them even if the plant grows
        // entirely to one side.
        float minX = 0f, maxX = 0f, minY = 0f, maxY = 0f;

        foreach (char cmd in commands)
        {
            switch (cmd)
            {
                case 'F':
                    // Each F is one unit long; the size of the frame comes only from _fitScale.
                    float nx = x + MathF.Cos(dir);
                    float ny = y + MathF.Sin(dir);
                    pts.Add(x); pts.Add(y);
                    pts.Add(nx); pts.Add(ny);
                    x = nx; y = ny;
                    minX = MathF.Min(minX, x); maxX = MathF.Max(maxX, x);
                    minY = MathF.Min(minY, y); maxY = MathF.Max(maxY, y);
                    break;
                case '+':
                    dir += ang;
                    break;
                case '-':
                    dir -= ang;
                    break;
                case '[':
                    stack.Push((x, y, dir));
                    break;
                case ']':
                    // An unmatched ']' is ignored and leaves the turtle where it is.
                    if (stack.Count > 0)
                    {
                        var s = stack.Pop();
                        x = s.x; y = s.y; dir = s.dir;
                    }
                    break;
            }
        }

        // fit-to-frame: center the bounds and scale the larger span (shader uniform)
        // so the whole plant stays in view
        float cx = (minX + maxX) * 0.5f, cy = (minY + maxY) * 0.5f;
        float spanX = maxX - minX, spanY = maxY - minY;
        float span = MathF.Max(spanX, spanY);
        // 1.8 over the larger span fits the plant to 0.9 of each side of the -1..1 view; a plant
        // with no F segments falls back to 1.
        _fitScale = span > 0.001f ? 1.8f / span : 1f;
        // normalised height of each vertex (0 at the base, 1 at the top), the third attribute
        float yRange = spanY > 0.001f ? 1f / spanY : 1f;

        // Four floats per segment in pts; an empty command string gives 0, and nothing is drawn.
        _segmentCount = pts.Count / 4;
        if (_verts.Length < _segmentCount * 6)
            _verts = new float[_segmentCount * 6];
        for (int i = 0; i < _segmentCount; i++)
        {
            float x0 = pts[i * 4], y0 = pts[i * 4 + 1];
            float x1 = pts[i * 4 + 2], y1 = pts[i * 4 + 3];
            float t0 = (y0 - minY) * yRange;
            float t1 = (y1 - minY) * yRange;
            int k = i * 6;
            // Positions are centred on the bounding box, so the shader only scales and offsets
            // them.
            _verts[k] = x0 - cx; _verts[k + 1] = y0 - cy; _verts[k + 2] = t0;
            _verts[k + 3] = x1 - cx; _verts[k + 4] = y1 - cy; _verts[k + 5] = t1;
        }
    }

    public void Dispose()
    {
        _lines?.Dispose(); _fill?.Dispose(); _blit?.Dispose();
        _accum?.Dispose();
        if (_vbo != 0) GL.DeleteBuffer(_vbo);
        if (_vao != 0) GL.DeleteVertexArray(_vao);
        if (_quadVao != 0) GL.DeleteVertexArray(_quadVao);
    }
}

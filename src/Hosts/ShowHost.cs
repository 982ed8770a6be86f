/*
 * Runs the full-screen saver across every monitor: it builds one window, GL context and effect
 * pipeline per screen, then drives all of them from a single loop on the calling thread until
 * input ends it. Run prepares the effect rotation and per-monitor seeds and offsets, and RunLoop
 * advances a shared effect clock, pumps window messages and watches the cursor. Each MonitorView
 * picks its rotation index every frame, crossfades between its current and next effect slots, and
 * records effects that throw so they are skipped. Arrow-key navigation is shared between monitors
 * through one Manual instance.
 */
using System.Diagnostics;
using TorroNex.Core;
using TorroNex.Interop;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Hosts;

public static class ShowHost
{
    // Saver starts by itself once the machine is idle. These guard against
    // leftover mouse jitter from the unlock "wake up" (grace) and pixel-drift
    // noise, so normal mouse use still dismisses the saver.
    private const double GraceSeconds = 0.9;
    /// <summary>
    /// Pixels the cursor may drift on either axis from where it was at loop start before motion
    /// counts as a quit.
    /// </summary>
    private const int MoveThreshold = 12;
    /// <summary>
    /// Seconds a crossfade takes; each frame adds dt / FadeDuration to the mix.
    /// </summary>
    private const double FadeDuration = 1.0;

    public static void Run(EffectRegistry registry, SaverSettings settings)
    {
        // Every later read, and the palette changes made by the arrow keys, go through the object
        // returned here rather than the caller's argument.
        settings = settings.Clone().Clamp();

        // Background update check, off the render thread, so a slow network
        // never blocks the screensaver.
        _ = Task.Run(() =>
        {
            UpdateTask.Ensure();
            // The returned task is discarded, so nothing waits on the check; pending updates are
            // applied in the finally block on exit.
            return UpdateService.RunUpdateCheckAsync(
                new RegistrySettingsStore(RegistrySettingsStore.DefaultKeyPath), false);
        });

        bool shuffle = string.Equals(settings.EffectId, SaverSettings.ShuffleId,
            StringComparison.OrdinalIgnoreCase);

        // The "test" effect is left out of both the full list and the rotation.
        var all = registry.Descriptors().Select(d => d.Id).Where(id => id != "test").ToList();
        var rotation = all.Where(id => !settings.IsExcluded(id)).ToList();
        if (rotation.Count == 0) rotation = all;   // never end up with nothing to show
        // FindIndex gives -1 when EffectId is not in the rotation (the shuffle id, or an excluded
        // effect), and Math.Max turns that into 0.
        int fixedIndex = Math.Max(0, rotation.FindIndex(
            id => string.Equals(id, settings.EffectId, StringComparison.OrdinalIgnoreCase)));

        var monitors = new List<MonitorView>();
        try
        {
            // Each monitor gets its own seed, stepped by a multiply-add after each screen, and an
            // offset that shifts its place in the shuffle order, so screens don't show the same
            // effect at once.
            uint seed = 0x9E3779B9u;
            int offsetBase = 0;
            foreach (var screen in Screen.AllScreens)
            {
                monitors.Add(MonitorView.Create(screen, registry, settings, seed,
                    shuffle, rotation, fixedIndex, offsetBase));
                seed = seed * 1664525 + 1013904223;
                offsetBase++;
            }
            // With no screens the method returns here, but the finally block still restores the
            // cursor and applies pending updates.
            if (monitors.Count == 0) return;

            Cursor.Hide();
            RunLoop(monitors, settings, shuffle, rotation, fixedIndex);
        }
        finally
        {
            Cursor.Show();
            foreach (var m in monitors) m.Dispose();
            UpdateService.ApplyPendingOnExit();
        }
    }

    private static void RunLoop(List<MonitorView> monitors, SaverSettings settings,
        bool shuffle, List<string> rotation, int fixedIndex)
    {
        // The grace period is measured from this clock, which starts when the loop is set up, not
        // when the windows were created.
        var clock = Stopwatch.StartNew();
        bool quit = false;

        var manual = new Manual();
        double effectTime = 0;
        // Same floor of 5 seconds as DesiredIndex uses, so an arrow press picks up exactly the
        // schedule slot being shown.
        double interval = Math.Max(5, settings.ShuffleSeconds);

        // Any key, click or wheel movement quits once past the grace period;
        // the arrow keys switch effects (left/right) and palettes (up/down)
        // instead.
        void Quit(object? s, EventArgs e)
        {
            // Only sets the flag; the loop sees it on its next pass.
            if (clock.Elapsed.TotalSeconds > GraceSeconds) quit = true;
        }
        void Key(object? s, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Right:
                case Keys.Left:
                    // The first arrow press freezes the schedule at its current position: with
                    // effectTime 37 and interval 10, Index becomes 3 and Right makes it 4. Manual
                    // mode then stays on for the rest of the run, so the shuffle timer stops
                    // advancing.
                    if (!manual.Active)
                    {
                        manual.Active = true;
                        manual.Index = shuffle
                            ? (long)(effectTime / interval) : fixedIndex;
                    }
                    manual.Index += e.KeyCode == Keys.Right ? 1 : -1;
                    // Marking the key handled keeps the arrow from being treated as a quit key or
                    // passed on.
                    e.Handled = true; e.SuppressKeyPress = true;
                    break;
                case Keys.Up:
                case Keys.Down:
                    // Up steps forward through the palette list and Down steps back; the change
                    // lands in the shared settings and takes effect on the next frame.
                    CyclePalette(settings, e.KeyCode == Keys.Up ? 1 : -1);
                    e.Handled = true; e.SuppressKeyPress = true;
                    break;
                default:
                    Quit(s, e);
                    break;
            }
        }
        // All monitor windows share one handler set and one quit flag, so input on any screen ends
        // the saver for all of them.
        foreach (var m in monitors)
        {
            m.Form.KeyDown += Key;
            m.Form.MouseDown += Quit;
            m.Form.MouseWheel += Quit;
        }
        // Give the window keyboard focus so quit keys (Esc) land here, not in
        // whatever window was behind us.
        Native.SetForegroundWindow(monitors[0].Form.Handle);
        monitors[0].Form.Activate();
        monitors[0].Form.Focus();

        // Quit on mouse motion (not wheel — handled above): compare against the
        // starting position to ignore pure pixel-drift noise.
        Native.GetCursorPos(out var start);

        double lastTime = 0;
        // A cap of zero or less means no sleeping at all.
        double frameBudget = settings.FpsCap > 0 ? 1.0 / settings.FpsCap : 0;
        int failures = 0;

        while (!quit)
        {
            double now = clock.Elapsed.TotalSeconds;
            // On the first pass dt is the time since the clock started.
            double dt = now - lastTime;
            lastTime = now;
            // Speed is read every frame, so the effect clock scales with it; the wall clock stays
            // untouched for the grace and motion checks.
            effectTime += dt * settings.Speed;

            // Motion is measured against the start position, not the previous frame, so slow drift
            // adds up: a total of 13 pixels on one axis quits. A failed GetCursorPos is ignored.
            if (now > GraceSeconds
                && Native.GetCursorPos(out var cur)
                && (Math.Abs(cur.X - start.X) > MoveThreshold
                    || Math.Abs(cur.Y - start.Y) > MoveThreshold))
                quit = true;

            try
            {
                foreach (var m in monitors)
                    m.RenderFrame(effectTime, dt, settings, manual);
                // A single good frame resets the failure streak.
                failures = 0;
            }
            catch (Exception ex)
            {
                // Only the first failure in a streak is logged; after 300 consecutive failing
                // frames the loop ends.
                if (failures++ == 0) Log.Error("render loop", ex);
                // Still quit on mouse even if GL is wedged.
                if (failures > 300) quit = true;
            }
            // Pumps window messages on this thread; this is where the key and mouse handlers run
            // and set quit.
            Application.DoEvents();

            if (frameBudget > 0)
            {
                double elapsed = clock.Elapsed.TotalSeconds - now;
                // With FpsCap 60 the budget is about 16.7 ms; a 5 ms frame gives 11 ms of sleep.
                // The cast truncates, and waits of 1 ms or less are skipped.
                int sleepMs = (int)((frameBudget - elapsed) * 1000);
                if (sleepMs > 1) Thread.Sleep(sleepMs);
            }
        }
    }

    private static void CyclePalette(SaverSettings settings, int dir)
    {
        int n = Palettes.Names.Count;
        // The modulo keeps negative steps in range: with 5 palettes, index 0 and dir -1 give (0 -
        // 1 + 5) % 5 = 4.
        int i = ((Palettes.IndexOf(settings.Palette) + dir % n) + n) % n;
        settings.Palette = Palettes.Names[i];
    }

    // --- per-monitor view ---------------------------------------------------

    private sealed class Manual
    {
        /// <summary>
        /// Shared by every monitor and changed only by the arrow-key handler.
        /// </summary>
        public bool Active;
        public long Index;
    }

    /// <summary>
    /// One live effect instance with the rotation index it was created for and the offscreen target
    /// it draws into; LastW and LastH start at -1 so the first render always calls Resize.
    /// </summary>
    private sealed class Slot
    {
        public required IEffect Effect { get; init; }
        public required int Index { get; init; }
        public required RenderTarget Target { get; init; }
        public int LastW = -1, LastH = -1;
    }

    /// <summary>
    /// Owns one screen's window, GL context and shader library, plus a current slot and an optional
    /// next slot being faded in.
    /// </summary>
    private sealed class MonitorView : IDisposable
    {
        private readonly GlContext _context;
        private readonly EffectRegistry _registry;
        private readonly ShaderLibrary _shaders;
        private readonly uint _seed;
        private readonly bool _shuffle;
        private readonly List<string> _rotation;
        private readonly int _fixedIndex;
        private readonly int _offset;
        private readonly ShaderProgram _crossfade;
        private readonly int _quadVao;

        private Slot? _cur;
        private Slot? _next;
        private double _mix;
        /// <summary>
        /// Rotation indices whose effect failed to initialize or render; entries are never removed,
        /// so those effects are skipped for the rest of the run.
        /// </summary>
        private readonly HashSet<int> _broken = new();

        public SaverWindow Form { get; }

        /// <summary>
        /// Runs after Create has made the new context current, so the crossfade program and VAO
        /// belong to this monitor's context.
        /// </summary>
        private MonitorView(SaverWindow form, GlContext ctx, EffectRegistry registry,
            uint seed, bool shuffle, List<string> rotation, int fixedIndex, int offset)
        {
            Form = form;
            _context = ctx;
            _registry = registry;
            _shaders = new ShaderLibrary();
            _seed = seed;
            _shuffle = shuffle;
            _rotation = rotation;
            _fixedIndex = fixedIndex;
            _offset = offset;
            _crossfade = _shaders.LoadFullscreen("crossfade.frag");
            _quadVao = GL.GenVertexArray();
        }

        public static MonitorView Create(Screen screen, EffectRegistry registry,
            SaverSettings settings, uint seed, bool shuffle,
            List<string> rotation, int fixedIndex, int offset)
        {
            var form = new SaverWindow(screen.Bounds);
            _ = form.Handle; // create handle before context
            form.Show();

            var ctx = new GlContext(form.Handle);
            ctx.MakeCurrent();
            return new MonitorView(form, ctx, registry, seed, shuffle,
                rotation, fixedIndex, offset);
        }

        /// <summary>
        /// The rotation index to show now: from manual navigation, the shuffle
        /// schedule or the single fixed effect, skipping effects that failed.
        /// </summary>
        private int DesiredIndex(double effectTime, SaverSettings settings, Manual manual)
        {
            long idx;
            if (manual.Active)
                idx = manual.Index + (_shuffle ? _offset : 0);
            else if (_shuffle)
            {
                double interval = Math.Max(5, settings.ShuffleSeconds);
                idx = (long)(effectTime / interval) + _offset;
            }
            else
            {
                // Single fixed effect.
                idx = _fixedIndex;
            }
            // idx may be negative after Left presses or larger than the rotation; NextGood wraps
            // it.
            return NextGood(idx);
        }

        /// <summary>
        /// Scans forward from index over the whole rotation and returns the first entry not marked
        /// broken; if every entry is broken it returns the wrapped index anyway. With 4 effects,
        /// index 6 and broken {2}: k=0 gives 2 (broken), k=1 gives 3.
        /// </summary>
        private int NextGood(long index)
        {
            int n = _rotation.Count;
            for (int k = 0; k < n; k++)
            {
                int i = Mod(index + k, n);
                if (!_broken.Contains(i)) return i;
            }
            return Mod(index, n);
        }

        public void RenderFrame(double effectTime, double dt, SaverSettings settings, Manual manual)
        {
            // Each monitor has its own context, so it must be made current before any GL call for
            // this screen.
            _context.MakeCurrent();

            int desired = DesiredIndex(effectTime, settings, manual);

            if (_cur == null)
                _cur = CreateSlot(desired, settings);

            // If the target changes during a fade, the half-faded next slot is dropped; the fade
            // is cancelled when the target is the current effect again, or restarts from zero
            // toward the new one.
            if (_next == null && desired != _cur.Index)
            {
                _next = CreateSlot(desired, settings);
                _mix = 0;
            }
            else if (_next != null && desired != _next.Index)
            {
                DisposeSlot(_next);
                _next = desired == _cur.Index ? null : CreateSlot(desired, settings);
                _mix = 0;
            }

            if (_next != null)
            {
                // At 60 fps dt is about 0.0167, so the fade finishes after about 60 frames.
                _mix += dt / FadeDuration;
                RenderEffect(_cur, effectTime, dt, settings);
                RenderEffect(_next, effectTime, dt, settings);
                // Clamped because the last step can push _mix past 1.
                Composite(_cur.Target, _next.Target, (float)Math.Clamp(_mix, 0, 1));
                // The old effect is released only once its replacement is fully shown.
                if (_mix >= 1)
                {
                    DisposeSlot(_cur);
                    _cur = _next;
                    _next = null;
                }
            }
            else
            {
                RenderEffect(_cur, effectTime, dt, settings);
                // A null second target makes Composite copy the single target straight to the
                // screen.
                Composite(_cur.Target, null, 0f);
            }
            _context.SwapBuffers();
        }

        /// <summary>
        /// Tries the requested index, then later ones, marking each that throws as broken. If none
        /// works, a ClearEffect is used under the wrapped requested index. The 1×1 target is
        /// resized on first render.
        /// </summary>
        private Slot CreateSlot(int index, SaverSettings settings)
        {
            int n = _rotation.Count;
            for (int k = 0; k < n; k++)
            {
                int i = Mod(index + k, n);
                if (_broken.Contains(i)) continue;
                IEffect? effect = null;
                try
                {
                    effect = _registry.Create(_rotation[i]);
                    effect.Initialize(new EffectContext
                    {
                        Shaders = _shaders,
                        Seed = _seed,
                        Settings = settings,
                    });
                    return new Slot { Effect = effect, Index = i, Target = new RenderTarget(1, 1) };
                }
                catch (Exception ex)
                {
                    // Releases a half-initialized effect before moving on to the next candidate.
                    effect?.Dispose();
                    _broken.Add(i);
                    Log.Error($"init effect '{_rotation[i]}'", ex);
                }
            }
            var fallback = new ClearEffect();
            fallback.Initialize(new EffectContext { Shaders = _shaders, Seed = _seed, Settings = settings });
            return new Slot { Effect = fallback, Index = Mod(index, n), Target = new RenderTarget(1, 1) };
        }

        private static void DisposeSlot(Slot? slot)
        {
            if (slot == null) return;
            slot.Effect.Dispose();
            slot.Target.Dispose();
        }

        private void RenderEffect(Slot slot, double effectTime, double dt, SaverSettings settings)
        {
            // A window minimized to zero size still gets a 1×1 target.
            int w = Math.Max(1, Form.ClientSize.Width);
            int h = Math.Max(1, Form.ClientSize.Height);
            // QualityScale sets the offscreen size: a 1920-wide window at 0.5 renders 960 wide and
            // is scaled up when composited.
            int rtW = Math.Max(1, (int)Math.Round(w * settings.QualityScale));
            int rtH = Math.Max(1, (int)Math.Round(h * settings.QualityScale));

            slot.Target.Resize(rtW, rtH);
            // The effect hears about a size only when it changes, not every frame.
            if (rtW != slot.LastW || rtH != slot.LastH)
            {
                slot.Effect.Resize(rtW, rtH);
                slot.LastW = rtW;
                slot.LastH = rtH;
            }

            slot.Target.BindForRender();
            // Clearing first means an effect that throws still leaves a black frame rather than
            // stale content.
            GL.ClearColor(0f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit
                | ClearBufferMask.DepthBufferBit);

            try
            {
                var frame = new FrameInfo
                {
                    Time = effectTime,
                    Dt = (float)(dt * settings.Speed),
                    Width = rtW,
                    Height = rtH,
                    Seed = _seed,
                    Settings = settings,
                };
                slot.Effect.RenderFrame(frame);
            }
            catch (Exception ex)
            {
                // HashSet.Add returns true only the first time, so each failing effect is logged
                // once. Marking it broken makes DesiredIndex move on next frame, which fades to
                // the next working effect; the failing slot keeps rendering, silently, until the
                // fade ends.
                if (_broken.Add(slot.Index))
                    Log.Error($"render effect '{_rotation[slot.Index]}'", ex);
            }
        }

        /// <summary>
        /// With no second target the first is blitted directly; otherwise both textures are mixed
        /// by the crossfade shader into the default framebuffer.
        /// </summary>
        private void Composite(RenderTarget a, RenderTarget? b, float mix)
        {
            int w = Math.Max(1, Form.ClientSize.Width);
            int h = Math.Max(1, Form.ClientSize.Height);

            if (b == null)
            {
                a.BlitToScreen(w, h);
                return;
            }

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.Viewport(0, 0, w, h);
            // Blending is turned off so the shader output replaces the framebuffer contents
            // instead of adding to them.
            GL.Disable(EnableCap.Blend);
            _crossfade.Use();
            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindTexture(TextureTarget.Texture2D, a.ColorTexture);
            _crossfade.Set("u_a", 0);
            GL.ActiveTexture(TextureUnit.Texture1);
            GL.BindTexture(TextureTarget.Texture2D, b.ColorTexture);
            _crossfade.Set("u_b", 1);
            _crossfade.Set("u_mix", mix);
            GL.BindVertexArray(_quadVao);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        }

        /// <summary>
        /// Wraps negatives into range: Mod(-3, 5) gives -3 % 5 = -3, then (-3 + 5) % 5 = 2.
        /// </summary>
        private static int Mod(long a, int n) => (int)(((a % n) + n) % n);

        public void Dispose()
        {
            // GL cleanup needs this monitor's context current; if it throws, the context and
            // window are still disposed.
            try
            {
                _context.MakeCurrent();
                DisposeSlot(_cur);
                DisposeSlot(_next);
                _crossfade.Dispose();
                if (_quadVao != 0) GL.DeleteVertexArray(_quadVao);
            }
            catch { /* best effort on exit */ }
            _context.Dispose();
            Form.Dispose();
        }
    }
}

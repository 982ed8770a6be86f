/*
 * Runs one effect at a time in a resizable development window, with keys to switch effects, reload
 * the current one, change palette and speed, and pause. A single loop on the calling thread
 * renders into an offscreen target sized by QualityScale, blits it to the window and pumps
 * messages. Activate swaps effects in place and keeps the previous one running if the new one
 * fails. The window title refreshes twice a second with the effect, palette, frame rate and any
 * load error.
 */
using System.Diagnostics;
using TorroNex.Core;
using TorroNex.Interop;
using TorroNex.Rendering;
using OpenTK.Graphics.OpenGL4;

namespace TorroNex.Hosts;

public static class WindowHost
{
    public static void Run(EffectRegistry registry, SaverSettings baseSettings, string? startEffectId)
    {
        // The arrow, palette and speed keys change this object, not the caller's.
        var settings = baseSettings.Clone().Clamp();
        var descriptors = registry.Descriptors();
        using var form = new DevWindow();
        form.Show();
        var ctx = new GlContext(form.Handle);

        try
        {
            ctx.MakeCurrent();
            // One target is shared by every effect shown; it is disposed when the try block ends,
            // before the context.
            using var target = new RenderTarget(1, 1);

            int index = Math.Max(0, IndexOf(descriptors, startEffectId ?? settings.EffectId));
            int lastW = -1, lastH = -1;
            IEffect? effect = null;
            string status = "";

            // Wraps the index in both directions: with 6 effects, Activate(-1) selects 5. A new
            // ShaderLibrary is built on each call, which is what R uses to rebuild the current
            // effect. The old effect is disposed only after the new one initializes; on failure it
            // keeps rendering and the title shows the first line of the error, although index and
            // EffectId already point at the new choice.
            void Activate(int i)
            {
                index = ((i % descriptors.Count) + descriptors.Count) % descriptors.Count;
                settings.EffectId = descriptors[index].Id;
                ctx.MakeCurrent();
                IEffect? next = null;
                try
                {
                    var shaders = new ShaderLibrary();
                    next = registry.Create(settings.EffectId);
                    next.Initialize(new EffectContext { Shaders = shaders, Seed = 0x1234, Settings = settings });
                    effect?.Dispose();
                    effect = next;
                    status = "";
                    // Forces a Resize call on the new effect at the next frame.
                    lastW = lastH = -1;
                }
                catch (Exception ex)
                {
                    next?.Dispose();
                    status = $"  SHADER ERROR: {ex.Message.Split('\n')[0]}";
                }
            }

            Activate(index);

            bool quit = false;
            bool paused = false;
            form.FormClosed += (_, _) => quit = true;
            form.KeyDown += (_, e) =>
            {
                switch (e.KeyCode)
                {
                    case Keys.Escape or Keys.Q: quit = true; break;
                    case Keys.R: Activate(index); break;
                    case Keys.PageDown or Keys.Right: Activate(index + 1); break;
                    case Keys.PageUp or Keys.Left: Activate(index - 1); break;
                    case Keys.P: CyclePalette(settings); break;
                    case Keys.Space: paused = !paused; break;
                    // Speed is scaled by 0.8 or 1.25 per press and held within
                    // SaverSettings.SpeedMin and SpeedMax.
                    case Keys.OemOpenBrackets: settings.Speed = Math.Max(SaverSettings.SpeedMin, settings.Speed * 0.8f); break;
                    case Keys.OemCloseBrackets: settings.Speed = Math.Min(SaverSettings.SpeedMax, settings.Speed * 1.25f); break;
                    default:
                        if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9)
                        {
                            // D1 maps to 0, D9 to 8; digits past the number of effects are
                            // ignored.
                            int n = (int)e.KeyCode - (int)Keys.D1;
                            if (n < descriptors.Count) Activate(n);
                        }
                        break;
                }
            };

            var sw = Stopwatch.StartNew();
            double last = 0, effectTime = 0;
            double titleTimer = 0;
            int frames = 0;

            while (!quit && !form.IsDisposed)
            {
                double now = sw.Elapsed.TotalSeconds;
                double dt = now - last;
                last = now;
                // Pausing freezes only the effect clock; frames still render and Dt still carries
                // the real time step.
                if (!paused) effectTime += dt * settings.Speed;

                if (effect != null)
                {
                    ctx.MakeCurrent();
                    int fullW = Math.Max(1, form.ClientSize.Width);
                    int fullH = Math.Max(1, form.ClientSize.Height);
                    int rtW = Math.Max(1, (int)Math.Round(fullW * settings.QualityScale));
                    int rtH = Math.Max(1, (int)Math.Round(fullH * settings.QualityScale));

                    target.Resize(rtW, rtH);
                    if (rtW != lastW || rtH != lastH)
                    {
                        effect.Resize(rtW, rtH);
                        lastW = rtW;
                        lastH = rtH;
                    }

                    target.BindForRender();
                    GL.ClearColor(0f, 0f, 0f, 1f);
                    GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                    var frame = new FrameInfo
                    {
                        Time = effectTime,
                        Dt = (float)(dt * settings.Speed),
                        Width = rtW,
                        Height = rtH,
                        Seed = 0x1234,
                        Settings = settings,
                    };
                    effect.RenderFrame(frame);
                    target.BlitToScreen(fullW, fullH);
                    ctx.SwapBuffers();
                }

                Application.DoEvents();
                frames++;
                titleTimer += dt;
                if (titleTimer >= 0.5 && !form.IsDisposed)
                {
                    // Frame rate averages over the window: 30 frames in 0.5 seconds shows 60.
                    form.Text = $"TorroNex (dev) - {descriptors[index].DisplayName} | {settings.Palette} | {frames / titleTimer:F0} fps | [<-/->]effect [P]alette [ [ ] ]speed [R]eload [Esc]quit{status}";
                    frames = 0;
                    titleTimer = 0;
                }

                // A short sleep each pass so the uncapped loop yields the CPU.
                Thread.Sleep(1);
            }

            // The context must be current for the effect's GL resources to be released.
            ctx.MakeCurrent();
            effect?.Dispose();
        }
        finally
        {
            ctx.Dispose();
        }
    }

    private static int IndexOf(IReadOnlyList<EffectDescriptor> descriptors, string id)
    {
        for (int i = 0; i < descriptors.Count; i++)
            if (string.Equals(descriptors[i].Id, id, StringComparison.OrdinalIgnoreCase)) return i;
        // Falls back to the first effect when the id matches none.
        return 0;
    }

    private static void CyclePalette(SaverSettings settings)
    {
        int i = Palettes.IndexOf(settings.Palette);
        // Steps forward only, wrapping from the last palette name to the first.
        settings.Palette = Palettes.Names[(i + 1) % Palettes.Names.Count];
    }
}

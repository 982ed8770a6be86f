/*
 * Carries per-frame timing, surface size, seed and settings to an effect's RenderFrame, which
 * takes it by readonly reference.
 */
using OpenTK;

namespace TorroNex.Rendering;

public readonly struct FrameInfo
{
    /// <summary>Render clock in seconds.</summary>
    public required double Time { get; init; }

    /// <summary>Seconds since the previous frame.</summary>
    public required float Dt { get; init; }

    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>Per-session seed.</summary>
    public required uint Seed { get; init; }

    public required Core.SaverSettings Settings { get; init; }

    /// <summary>
    /// A zero height yields 1 instead of dividing by zero; for example, 1920x1080 gives about 1.78.
    /// </summary>
    public float Aspect => Height == 0 ? 1f : (float)Width / Height;
    public Vector2 Resolution => new(Width, Height);
}

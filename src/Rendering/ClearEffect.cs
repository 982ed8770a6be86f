/*
 * Implements the effect interface with no parameters and empty lifecycle methods, so selecting it
 * issues no setup, resize or draw work for any frame.
 */
namespace TorroNex.Rendering;

/// <summary>
/// "No visualizer": an effect that draws nothing.
/// </summary>
internal sealed class ClearEffect : IEffect
{
    public string Id => "__clear";
    public string DisplayName => "(none)";
    public IReadOnlyList<EffectParam> Parameters { get; } = Array.Empty<EffectParam>();

    public void Initialize(EffectContext context)
    {
    }

    public void Resize(int width, int height)
    {
    }

    public void RenderFrame(in FrameInfo frame)
    {
    }

    public void Dispose()
    {
    }
}

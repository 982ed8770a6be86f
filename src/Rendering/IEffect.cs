namespace TorroNex.Rendering;

/// <summary>
/// One visual effect. Construction needs no GL context; Initialize, Resize, RenderFrame and
/// Dispose run with the host's context current.
/// </summary>
public interface IEffect : IDisposable
{
    string Id { get; }
    string DisplayName { get; }
    IReadOnlyList<EffectParam> Parameters { get; }

    void Initialize(EffectContext context);
    void Resize(int width, int height);
    void RenderFrame(in FrameInfo frame);
}

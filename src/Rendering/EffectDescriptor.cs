namespace TorroNex.Rendering;

/// <summary>Metadata-only snapshot of a registered effect (no GL context needed to construct).</summary>
public sealed record EffectDescriptor(
    string Id,
    string DisplayName,
    IReadOnlyList<EffectParam> Parameters);

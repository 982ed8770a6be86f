namespace TorroNex.Rendering;

/// <summary>
/// A user-tweakable visual parameter an effect exposes (rendered as a checkbox, a
/// slider or a dropdown). The value itself lives in <see cref="Core.SaverSettings"/>
/// under <see cref="Key"/>; effects read it there rather than holding state.
/// Needs only the BCL, so it's cross-platform.
/// </summary>
public sealed record EffectParam(string Key, string Label, EffectParamKind Kind, double Min, double Max, double Default,
    IReadOnlyList<string>? Choices = null)
{
    /// <summary>
    /// Min and Max bound the slider; def is expected to lie between them.
    /// </summary>
    public static EffectParam Slider(string key, string label, double min, double max, double def)
        => new(key, label, EffectParamKind.Slider, min, max, def);

    /// <summary>
    /// Choice values are indices: Min is 0 and Max is the last index, e.g. six names give 0..5. An
    /// empty list gives Max -1.
    /// </summary>
    public static EffectParam Choice(string key, string label, IReadOnlyList<string> choices, int defaultIndex = 0)
        => new(key, label, EffectParamKind.Choice, 0, choices.Count - 1, defaultIndex, choices);

    /// <summary>
    /// Toggles are stored as doubles, 0 for off and 1 for on.
    /// </summary>
    public static EffectParam Toggle(string key, string label, bool def)
        => new(key, label, EffectParamKind.Toggle, 0, 1, def ? 1 : 0);
}

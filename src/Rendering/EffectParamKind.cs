namespace TorroNex.Rendering;

/// <summary>How the settings UI shows an <see cref="EffectParam"/>.</summary>
public enum EffectParamKind { Slider, Choice, Toggle }

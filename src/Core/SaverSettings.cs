/*
 * Holds the saver's settings and converts them to and from a flat string map. SaverSettings keeps
 * global fields plus per-effect parameters keyed "effectId.key", and Clamp pulls every field back
 * into range. SettingsSerializer.ToMap writes numbers with the invariant culture, and FromMap
 * starts from defaults, overrides only keys that are present and parseable, then clamps.
 * MemorySettingsStore keeps such a map in memory and goes through the same serializer, so it loads
 * and saves exactly as a persisted store would.
 */
namespace TorroNex.Core;

/// <summary>
/// Every user-tunable knob in one place. Serialised as string key=value, so adding a
/// field is forward-compatible with old stored config.
/// </summary>
public sealed class SaverSettings
{
    /// <summary>
    /// Inclusive ranges that Clamp enforces; any value outside them is moved to the nearest bound.
    /// </summary>
    public const float SpeedMin = 0.1f, SpeedMax = 4f;
    public const float BrightnessMin = 0.2f, BrightnessMax = 2.5f;
    public const float QualityMin = 0.25f, QualityMax = 1f;
    public const int ShuffleSecondsMin = 20, ShuffleSecondsMax = 3600;
    public const string ShuffleId = "shuffle";

    public string EffectId { get; set; } = "fractal";
    /// <summary>Effects that Shuffle never picks, as a comma-separated id list.</summary>
    public string ShuffleExcluded { get; set; } = "";
    public int ShuffleSeconds { get; set; } = 180;
    public float Speed { get; set; } = 1f;
    public string Palette { get; set; } = "aurora";
    public float Brightness { get; set; } = 1f;
    public float QualityScale { get; set; } = 1f;
    public int FpsCap { get; set; } = 60;
    /// <summary>
    /// Keys combine effect id and parameter key, e.g. "volcano.speed", and match
    /// case-insensitively.
    /// </summary>
    public Dictionary<string, double> EffectParams { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Re-splits ShuffleExcluded on every call instead of caching the set.
    /// </summary>
    public bool IsExcluded(string id) => ExcludedIds().Contains(id);

    /// <summary>
    /// " a, ,B" yields {a, B}, and an empty string yields an empty set; duplicates that differ only
    /// in case collapse into one.
    /// </summary>
    public HashSet<string> ExcludedIds() =>
        new(ShuffleExcluded.Split(',').Select(id => id.Trim()).Where(id => id.Length > 0),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Joins the ids as given, with no trimming or removal of duplicates.
    /// </summary>
    public void SetExcluded(IEnumerable<string> ids) => ShuffleExcluded = string.Join(",", ids);

    /// <summary>
    /// GetParam("volcano", "speed", 1.0) reads "volcano.speed" and returns 1.0 when that key is
    /// absent.
    /// </summary>
    public double GetParam(string effectId, string key, double fallback) =>
        EffectParams.TryGetValue($"{effectId}.{key}", out var v) ? v : fallback;

    public void SetParam(string effectId, string key, double value) =>
        EffectParams[$"{effectId}.{key}"] = value;

    /// <summary>Forces every field into its valid range and returns this instance.</summary>
    public SaverSettings Clamp()
    {
        Speed = Math.Clamp(Speed, SpeedMin, SpeedMax);
        Brightness = Math.Clamp(Brightness, BrightnessMin, BrightnessMax);
        QualityScale = Math.Clamp(QualityScale, QualityMin, QualityMax);
        // FpsCap only accepts the listed values, so 75 becomes 60 while 0 is kept.
        if (FpsCap is not (0 or 24 or 30 or 60 or 120 or 144)) FpsCap = 60;
        ShuffleSeconds = Math.Clamp(ShuffleSeconds, ShuffleSecondsMin, ShuffleSecondsMax);
        if (string.IsNullOrWhiteSpace(EffectId)) EffectId = "fractal";
        if (string.IsNullOrWhiteSpace(Palette)) Palette = "aurora";
        return this;
    }

    /// <summary>
    /// EffectParams is copied into a new dictionary, so changing the clone's parameters leaves this
    /// instance unchanged.
    /// </summary>
    public SaverSettings Clone() => new()
    {
        EffectId = EffectId,
        Speed = Speed,
        Palette = Palette,
        Brightness = Brightness,
        QualityScale = QualityScale,
        FpsCap = FpsCap,
        ShuffleSeconds = ShuffleSeconds,
        ShuffleExcluded = ShuffleExcluded,
        EffectParams = new Dictionary<string, double>(EffectParams, StringComparer.OrdinalIgnoreCase)
    };
}

/// <summary>Pure conversion between settings and a flat string map (registry / test seam).</summary>
public static class SettingsSerializer
{
    /// <summary>
    /// Per-effect parameters are stored as "param." plus their key, e.g. "param.volcano.speed".
    /// </summary>
    private const string ParamPrefix = "param.";

    public static IReadOnlyDictionary<string, string> ToMap(SaverSettings s)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EffectId"] = s.EffectId,
            ["Speed"] = Format(s.Speed),
            ["Palette"] = s.Palette,
            ["Brightness"] = Format(s.Brightness),
            ["QualityScale"] = Format(s.QualityScale),
            ["FpsCap"] = s.FpsCap.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["ShuffleSeconds"] = s.ShuffleSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["ShuffleExcluded"] = s.ShuffleExcluded
        };
        // A parameter "volcano.lava" = 1.2 becomes the map entry "param.volcano.lava" = "1.2".
        foreach (var (key, value) in s.EffectParams)
            map[ParamPrefix + key] = Format(value);
        return map;
    }

    /// <summary>
    /// Lookups use the map's own comparer, so whether they ignore case depends on the map the
    /// caller passes in.
    /// </summary>
    public static SaverSettings FromMap(IReadOnlyDictionary<string, string> map)
    {
        var s = new SaverSettings();

        if (map.TryGetValue("EffectId", out var effectId) && !string.IsNullOrWhiteSpace(effectId))
            s.EffectId = effectId;
        // Blank EffectId or Palette values are ignored, which keeps the defaults.
        if (map.TryGetValue("Palette", out var palette) && !string.IsNullOrWhiteSpace(palette))
            s.Palette = palette;
        // An unparseable number keeps the default, e.g. Speed "fast" stays 1.
        if (map.TryGetValue("Speed", out var speed)) s.Speed = ParseFloat(speed, s.Speed);
        if (map.TryGetValue("Brightness", out var brightness)) s.Brightness = ParseFloat(brightness, s.Brightness);
        if (map.TryGetValue("QualityScale", out var quality)) s.QualityScale = ParseFloat(quality, s.QualityScale);
        if (map.TryGetValue("FpsCap", out var fps) &&
            int.TryParse(fps, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var fpsValue))
            s.FpsCap = fpsValue;
        if (map.TryGetValue("ShuffleSeconds", out var shuffle) &&
            int.TryParse(shuffle, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var shuffleValue))
            s.ShuffleSeconds = shuffleValue;
        if (map.TryGetValue("ShuffleExcluded", out var excluded) && excluded is not null)
            s.ShuffleExcluded = excluded;

        // Scans every key for the prefix; "param.volcano.speed" = "1.5" sets
        // EffectParams["volcano.speed"] to 1.5, and unparseable values are skipped.
        foreach (var (key, value) in map)
        {
            if (key.StartsWith(ParamPrefix, StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                s.EffectParams[key[ParamPrefix.Length..]] = d;
        }

        // Clamping here means stored out-of-range values never reach callers, e.g. Speed "9" loads
        // as 4.
        return s.Clamp();
    }

    /// <summary>
    /// Float fields widen to double first, so 0.1f is written as "0.10000000149011612", which
    /// parses back to the same float.
    /// </summary>
    private static string Format(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    private static float ParseFloat(string text, float fallback) =>
        float.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
}

/// <summary>In-memory settings store.</summary>
public sealed class MemorySettingsStore : ISettingsStore
{
    private Dictionary<string, string> _map;

    /// <summary>
    /// A supplied map is copied with a case-insensitive comparer; with no map, the store starts
    /// empty and Load returns clamped defaults.
    /// </summary>
    public MemorySettingsStore(IReadOnlyDictionary<string, string>? initial = null) =>
        _map = initial is null
            ? new Dictionary<string, string>()
            : initial.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

    public SaverSettings Load() => SettingsSerializer.FromMap(_map);
    /// <summary>
    /// Save replaces the whole map, so keys from the previous contents do not survive.
    /// </summary>
    public void Save(SaverSettings settings) =>
        _map = SettingsSerializer.ToMap(settings).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
}

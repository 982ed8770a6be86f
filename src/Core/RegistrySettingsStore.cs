using System.Globalization;
using Microsoft.Win32;

namespace TorroNex.Core;

/// <summary>
/// Persists settings under HKCU\Software\TorroNex as an ordinary registry
/// key. The update-check timestamp lives in its Update subkey.
/// </summary>
public sealed class RegistrySettingsStore : ISettingsStore
{
    public const string DefaultKeyPath = @"Software\TorroNex";

    private readonly string _keyPath;

    // Seed-once migration: values an earlier install stored under the legacy key,
    // copied into this key only where a value of the same name is still absent.
    private static readonly string[] MigratableKeys = { "Palette", "QualityScale", "FpsCap", "ShuffleSeconds" };

    public RegistrySettingsStore(string keyPath = DefaultKeyPath) => _keyPath = keyPath;

    private string UpdateSubKeyPath => _keyPath + @"\Update";

    public SaverSettings Load()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
            // An absent key yields defaults, which are already within range.
            if (key is null) return new SaverSettings();

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every value is converted to a string before parsing, whatever its registry type.
            foreach (var name in key.GetValueNames())
                map[name] = Convert.ToString(key.GetValue(name)) ?? string.Empty;

            return SettingsSerializer.FromMap(map);
        }
        catch
        {
            // Any read failure falls back to defaults instead of throwing.
            return new SaverSettings();
        }
    }

    public void Save(SaverSettings settings)
    {
        // Unlike Load, failures here reach the caller.
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath);

        // Rewrite cleanly: drop leftovers from older settings layouts.
        foreach (var name in key.GetValueNames())
            key.DeleteValue(name, throwOnMissingValue: false);

        // The loop above removes values only, so the Update subkey and its LastCheckUtc survive a
        // save.
        foreach (var (name, value) in SettingsSerializer.ToMap(settings))
            key.SetValue(name, value, RegistryValueKind.String);
    }

    public DateTime GetLastUpdateCheckUtc()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UpdateSubKeyPath);
            var raw = key?.GetValue("LastCheckUtc") as string;
            // Written in round-trip "o" form. A missing or unparsable value yields MinValue, which
            // makes the next check due at once.
            return DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v)
                ? v : DateTime.MinValue;
        }
        catch { return DateTime.MinValue; }
    }

    public void SetLastUpdateCheckUtc(DateTime utc)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UpdateSubKeyPath);
            key.SetValue("LastCheckUtc", utc.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
        }
        catch { }
    }

    /// <summary>Copies missing settings from the legacy HKCU\Software\RalveLor key into the new key.
    /// Does nothing when the legacy key is absent.</summary>
    public void MigrateLegacyIfNeeded()
    {
        try
        {
            using var legacy = Registry.CurrentUser.OpenSubKey(@"Software\RalveLor");
            if (legacy is null) return;
            // Creates the new key if needed, so missing values can be written into it.
            using var cur = Registry.CurrentUser.CreateSubKey(_keyPath);

            // Only string-typed legacy values are read. An existing value counts as present even
            // when it is an empty string, so repeat runs only fill gaps.
            MigrateLegacy(
                name => legacy.GetValue(name) as string,
                (name, value) => cur.SetValue(name, value, RegistryValueKind.String),
                name => cur.GetValue(name) is not null);
        }
        catch { }
    }

    /// <summary>Pure, testable core of the seed-once copy. For each migratable setting name, copy the legacy
    /// value into the new key only when the new key's value is absent; never overwrite existing new values.</summary>
    public static void MigrateLegacy(Func<string, string?> readLegacy, Action<string, string> writeNew, Func<string, bool> newHasValue)
    {
        foreach (var name in MigratableKeys)
        {
            if (newHasValue(name)) continue;
            var val = readLegacy(name);
            // Empty legacy values are not copied.
            if (!string.IsNullOrEmpty(val)) writeNew(name, val);
        }
    }
}

/*
 * Exercises RegistrySettingsStore against HKEY_CURRENT_USER. It covers save and load through the
 * serializer's string map, defaults for a missing key, the stored last-update-check time, and
 * copying values from a legacy key. Each test first deletes its own subkey under
 * Software\TorroNex.Tests. The migration test also deletes the legacy key in a finally block, so a
 * failed run leaves nothing behind.
 */
using Microsoft.Win32;
using TorroNex.Core;

namespace TorroNex.Tests;

/// <summary>Runs against Mono's registry in the scratch HOME that test.runsettings gives the test host.</summary>
public class RegistrySettingsStoreTests
{
    /// <summary>A key of the test's own, emptied first so an earlier run leaves nothing behind.</summary>
    private static string FreshKey(string name)
    {
        var path = @"Software\TorroNex.Tests\" + name;
        Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        return path;
    }

    [Fact]
    public void Save_then_load_round_trips_and_drops_old_values_but_keeps_the_update_time()
    {
        var path = FreshKey("roundtrip");
        var store = new RegistrySettingsStore(path);
        // An extra value written before Save must be gone afterwards, while the update-check time
        // set next must survive the same Save.
        using (var key = Registry.CurrentUser.CreateSubKey(path)) key.SetValue("Leftover", "x");
        var checkedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        store.SetLastUpdateCheckUtc(checkedAt);
        var s = new SaverSettings { EffectId = "ocean", Palette = "magma", Speed = 2.5f, ShuffleExcluded = "city" };
        s.SetParam("ocean", "wind", 1.5);

        store.Save(s);

        // Comparing the two ToMap results checks every serialized field, effect params included,
        // in one assertion.
        Assert.Equal(SettingsSerializer.ToMap(s), SettingsSerializer.ToMap(store.Load()));
        using (var key = Registry.CurrentUser.OpenSubKey(path)!) Assert.Null(key.GetValue("Leftover"));
        Assert.Equal(checkedAt, store.GetLastUpdateCheckUtc());
    }

    [Fact]
    public void Absent_key_loads_defaults_and_no_update_time()
    {
        var store = new RegistrySettingsStore(FreshKey("absent"));

        Assert.Equal(SettingsSerializer.ToMap(new SaverSettings()), SettingsSerializer.ToMap(store.Load()));
        // With no key present, the update time comes back as DateTime.MinValue, which the update
        // check treats as due.
        Assert.Equal(DateTime.MinValue, store.GetLastUpdateCheckUtc());
    }

    [Fact]
    public void Legacy_migration_fills_only_missing_values()
    {
        var path = FreshKey("migrate");
        using (var legacy = Registry.CurrentUser.CreateSubKey(@"Software\RalveLor"))
        {
            legacy.SetValue("Palette", "ice");
            legacy.SetValue("FpsCap", "30");
            legacy.SetValue("ShuffleSeconds", "");
            legacy.SetValue("Speed", "3");
        }
        using (var key = Registry.CurrentUser.CreateSubKey(path)) key.SetValue("Palette", "neon");

        try
        {
            new RegistrySettingsStore(path).MigrateLegacyIfNeeded();
            var s = new RegistrySettingsStore(path).Load();

            // Palette stays "neon" because the new key already held it, and FpsCap 30 is copied
            // from the legacy key. ShuffleSeconds ends at 180 and Speed at 1, so neither the
            // legacy empty string nor "3" was taken.
            Assert.Equal(("neon", 30, 180, 1f), (s.Palette, s.FpsCap, s.ShuffleSeconds, s.Speed));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\RalveLor", throwOnMissingSubKey: false); }
    }
}

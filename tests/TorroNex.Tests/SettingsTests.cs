/*
 * Unit tests for SaverSettings and SettingsSerializer that need no display or registry. They cover
 * clamping fields into range, the comma-separated shuffle exclusion list, cloning, round trips
 * through the string map, and MemorySettingsStore replacing keys on save.
 */
using TorroNex.Core;

namespace TorroNex.Tests;

public class SettingsTests
{
    [Fact]
    public void Clamp_forces_every_field_into_range()
    {
        // Clamp returns a SaverSettings, so the object initializer can be clamped in one
        // expression.
        var s = new SaverSettings
        {
            Speed = 5f, Brightness = 0f, QualityScale = 2f, ShuffleSeconds = 10, FpsCap = 50, EffectId = " ", Palette = "",
        }.Clamp();

        Assert.Equal((SaverSettings.SpeedMax, SaverSettings.BrightnessMin, SaverSettings.QualityMax),
            (s.Speed, s.Brightness, s.QualityScale));
        // Out-of-range numbers go to a bound: ShuffleSeconds 10 rises to the minimum. Invalid
        // choices are replaced instead: FpsCap 50 becomes 60, a blank EffectId becomes "fractal"
        // and an empty Palette becomes "aurora".
        Assert.Equal((SaverSettings.ShuffleSecondsMin, 60, "fractal", "aurora"), (s.ShuffleSeconds, s.FpsCap, s.EffectId, s.Palette));
        Assert.Equal(SaverSettings.ShuffleSecondsMax, new SaverSettings { ShuffleSeconds = 5000 }.Clamp().ShuffleSeconds);
    }

    /// <summary>
    /// The listed caps pass through unchanged, while -1 and 90 come back as 60.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(24, 24)]
    [InlineData(30, 30)]
    [InlineData(120, 120)]
    [InlineData(144, 144)]
    [InlineData(-1, 60)]
    [InlineData(90, 60)]
    public void Clamp_keeps_only_the_listed_fps_caps(int fps, int expected) =>
        Assert.Equal(expected, new SaverSettings { FpsCap = fps }.Clamp().FpsCap);

    [Fact]
    public void Excluded_ids_are_trimmed_case_blind_and_set_as_a_list()
    {
        // The outer spaces and the empty entry between the commas are dropped, leaving "a" and
        // "B"; IsExcluded then matches "b" regardless of case.
        var s = new SaverSettings { ShuffleExcluded = " a,,B " };

        Assert.Equal(new[] { "a", "B" }, s.ExcludedIds().OrderBy(id => id));
        Assert.True(s.IsExcluded("b"));
        Assert.False(s.IsExcluded("c"));
        s.SetExcluded(new[] { "ocean", "city" });
        Assert.Equal("ocean,city", s.ShuffleExcluded);
        Assert.True(s.IsExcluded("CITY"));
    }

    [Fact]
    public void Clone_copies_every_property_and_a_separate_params_dictionary()
    {
        var s = new SaverSettings
        {
            EffectId = "ocean", ShuffleExcluded = "city", ShuffleSeconds = 99, Speed = 2f, Palette = "ice",
            Brightness = 1.5f, QualityScale = 0.5f, FpsCap = 30,
        };
        s.SetParam("ocean", "wind", 1.7);

        var c = s.Clone();
        c.SetParam("ocean", "wind", 0.4);

        // Reflection compares every public property except EffectParams, which is checked by value
        // below.
        foreach (var p in typeof(SaverSettings).GetProperties().Where(p => p.Name != nameof(SaverSettings.EffectParams)))
            Assert.Equal(p.GetValue(s), p.GetValue(c));
        Assert.Equal(1.7, s.GetParam("ocean", "wind", 0));
        // The clone's change did not reach the original, and param lookup ignores the effect id's
        // case.
        Assert.Equal(0.4, c.GetParam("OCEAN", "wind", 0));
    }

    [Fact]
    public void Serializer_round_trips_settings_and_params()
    {
        var s = new SaverSettings { EffectId = "city", Speed = 1.1f, Palette = "neon", FpsCap = 0, ShuffleExcluded = "ocean" };
        s.SetParam("city", "haze", 1.25);

        var map = SettingsSerializer.ToMap(s);
        var back = SettingsSerializer.FromMap(map);

        // A param is stored under a "param.effect.name" key, and its double is written as "1.25"
        // with a dot.
        Assert.Equal("1.25", map["param.city.haze"]);
        Assert.Equal(SettingsSerializer.ToMap(back), map);
        Assert.Equal(1.1f, back.Speed);
    }

    [Fact]
    public void Serializer_keeps_defaults_for_unparsable_values_and_clamps()
    {
        var s = SettingsSerializer.FromMap(new Dictionary<string, string>
        {
            ["Speed"] = "1,5", ["FpsCap"] = "fast", ["ShuffleSeconds"] = "9", ["EffectId"] = " ",
            ["PARAM.ocean.wind"] = "2.5", ["param.ocean.choppy"] = "high",
        });

        // "1,5" does not parse, so Speed keeps 1, and "fast" leaves FpsCap at 60. The value 9 is
        // clamped up to 20, and a blank EffectId becomes "fractal".
        Assert.Equal((1f, 60, 20, "fractal"), (s.Speed, s.FpsCap, s.ShuffleSeconds, s.EffectId));
        // The upper-case "PARAM." prefix is still recognised, but "high" is not a number, so that
        // param is dropped.
        Assert.Equal(new[] { "ocean.wind" }, s.EffectParams.Keys);
        Assert.Equal(2.5, s.GetParam("ocean", "wind", 0));
    }

    [Fact]
    public void Memory_store_save_replaces_old_keys()
    {
        var store = new MemorySettingsStore(new Dictionary<string, string> { ["param.old.key"] = "1", ["Palette"] = "ice" });
        Assert.Equal("ice", store.Load().Palette);

        store.Save(new SaverSettings());

        Assert.Empty(store.Load().EffectParams);
        Assert.Equal("aurora", store.Load().Palette);
    }
}

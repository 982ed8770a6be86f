/*
 * Checks the registry's effect lookups and palette name resolution without rendering. Unknown
 * effect ids fall back to the first registered effect, and id matching ignores case. Descriptors
 * keep catalog order, with 25 ids that stay distinct even when case is ignored. Blank, null or
 * unknown palette names give index 0.
 */
using TorroNex.Effects;
using TorroNex.Rendering;

namespace TorroNex.Tests;

public class EffectRegistryTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a registry of its own.
    /// </summary>
    private readonly EffectRegistry _registry = EffectCatalog.Create();

    [Fact]
    public void Unknown_ids_give_the_first_effect_and_known_ids_match_case_blind()
    {
        using var unknown = _registry.Create("shuffle");
        using var known = _registry.Create("OCEAN");

        Assert.Equal(("fractal", "fractal"), (_registry.DefaultId(), unknown.Id));
        Assert.Equal("ocean", known.Id);
        Assert.True(_registry.Contains("Ocean"));
        Assert.False(_registry.Contains("shuffle"));
    }

    [Fact]
    public void Descriptors_follow_the_catalog_order_with_unique_ids()
    {
        var ids = _registry.Descriptors().Select(d => d.Id).ToList();

        Assert.Equal(25, ids.Count);
        Assert.Equal(new[] { "fractal", "attractor", "bio" }, ids.Take(3));
        Assert.Equal("test", ids.Last());
        Assert.Equal(ids.Count, ids.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Theory]
    [InlineData("magma", 1)]
    [InlineData("SPECTRUM", 5)]
    [InlineData("sepia", 0)]
    [InlineData(" ", 0)]
    [InlineData(null, 0)]
    public void Palette_index_is_case_blind_and_falls_back_to_the_first(string? name, int index) =>
        Assert.Equal(index, Palettes.IndexOf(name));
}

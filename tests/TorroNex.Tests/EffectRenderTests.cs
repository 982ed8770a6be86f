/*
 * Renders each catalog effect offscreen through ScreenshotHost and checks the returned bytes.
 * Every effect must give at least two distinct colours, and the flow effect's average level must
 * grow as frames are added.
 */
using TorroNex.Effects;
using TorroNex.Hosts;
using TorroNex.Core;

namespace TorroNex.Tests;

/// <summary>Renders effects through the real GlContext, ShaderLibrary and RenderTarget path.</summary>
[Collection("Display")]
public class EffectRenderTests
{
    [Theory]
    [InlineData("fractal")]
    [InlineData("attractor")]
    [InlineData("bio")]
    [InlineData("blackhole")]
    [InlineData("nebula")]
    [InlineData("kleinian")]
    [InlineData("quaternion")]
    [InlineData("reaction")]
    [InlineData("slime")]
    [InlineData("fluid")]
    [InlineData("ocean")]
    [InlineData("clouds")]
    [InlineData("flow")]
    [InlineData("neural")]
    [InlineData("solar")]
    [InlineData("chrome")]
    [InlineData("galaxy")]
    [InlineData("aurora")]
    [InlineData("crystal")]
    [InlineData("mandelzoom")]
    [InlineData("iridescent")]
    [InlineData("mandelbox")]
    [InlineData("city")]
    [InlineData("volcano")]
    [InlineData("test")]
    public void Effect_renders_a_picture_that_is_not_one_flat_colour(string effectId)
    {
        // Renders at 160 by 90 with default settings; the test reads the result as four bytes per
        // pixel.
        var bgra = ScreenshotHost.Render(EffectCatalog.Create(), new SaverSettings(), effectId, 160, 90, 20);

        // Packs the first three bytes of each pixel into one int and ignores the fourth. Take(2)
        // stops at the second colour found, so a flat picture counts 1 and anything else counts 2.
        int distinct = Enumerable.Range(0, bgra.Length / 4)
            .Select(i => bgra[i * 4] | bgra[i * 4 + 1] << 8 | bgra[i * 4 + 2] << 16)
            .Distinct().Take(2).Count();
        Assert.Equal(2, distinct);
    }

    [Fact]
    public void Flow_trails_build_up_over_frames_like_a_long_exposure()
    {
        // Averages every byte except each pixel's fourth, so the mean follows colour only.
        static double Mean(byte[] bgra) => bgra.Where((_, i) => i % 4 != 3).Average(b => b);
        var registry = EffectCatalog.Create();
        double first = Mean(ScreenshotHost.Render(registry, new SaverSettings(), "flow", 960, 540, 1));
        double later = Mean(ScreenshotHost.Render(registry, new SaverSettings(), "flow", 960, 540, 20));
        // One frame at 960 by 540 sets the baseline, and twenty frames must lift the mean to more
        // than three times that value.
        Assert.True(later > 3 * first, $"mean {first} after one frame, {later} after twenty");
    }
}

/*
 * Lists every effect as a factory delegate and passes that array to a new EffectRegistry each time
 * Create is called, so calling the static class itself constructs no effect.
 */
using TorroNex.Rendering;

namespace TorroNex.Effects;

/// <summary>Every effect. Index order is the saver's effect index.</summary>
public static class EffectCatalog
{
    /// <summary>
    /// Array position is the effect index, starting with FractalFlightEffect at 0 and ending with
    /// TestPatternEffect at 24. Inserting or reordering entries shifts the index of every later
    /// effect, while appending keeps existing indexes stable.
    /// </summary>
    public static EffectRegistry Create() => new(new Func<IEffect>[]
    {
        () => new FractalFlightEffect(),
        () => new StrangeAttractorEffect(),
        () => new BioGrowthEffect(),
        () => new BlackHoleEffect(),
        () => new NebulaEffect(),
        () => new KleinianEffect(),
        () => new QuaternionJuliaEffect(),
        () => new ReactionDiffusionEffect(),
        () => new SlimeMoldEffect(),
        () => new FluidEffect(),
        () => new OceanEffect(),
        () => new CloudsEffect(),
        () => new FlowFieldEffect(),
        () => new NeuralNetEffect(),
        () => new SolarEffect(),
        () => new ChromeEffect(),
        () => new GalaxyEffect(),
        () => new AuroraEffect(),
        () => new CrystalEffect(),
        () => new MandelZoomEffect(),
        () => new IridescentEffect(),
        () => new MandelboxEffect(),
        () => new CityEffect(),
        () => new VolcanoEffect(),
        () => new TestPatternEffect(),
    });
}

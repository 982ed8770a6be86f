/*
 * Bundles the shader library, session seed and settings passed to an effect's Initialize.
 */
namespace TorroNex.Rendering;

public sealed class EffectContext
{
    public required ShaderLibrary Shaders { get; init; }
    public required uint Seed { get; init; }
    public required TorroNex.Core.SaverSettings Settings { get; init; }
}

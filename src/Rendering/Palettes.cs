namespace TorroNex.Rendering;

/// <summary>
/// The shared colour-palette set every visual state (ambient and soundtrack) offers
/// through its "Colours" dropdown. Ambient states can ignore it and stay with their
/// own atmosphere; soundtrack states use it to recolour each item.
/// </summary>
public static class Palettes
{
    /// <summary>The choice list shown in every state's "Colours" dropdown.</summary>
    public static readonly IReadOnlyList<string> Names = new[]
        { "aurora", "magma", "ice", "neon", "mono", "spectrum" };

    /// <summary>Index of a palette <paramref name="name"/> (case-insensitive), or 0.</summary>
    public static int IndexOf(string? name)
    {
        // Null, empty or blank names pick the first palette.
        if (string.IsNullOrWhiteSpace(name)) return 0;
        for (int i = 0; i < Names.Count; i++)
            if (string.Equals(Names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        // Unknown names also fall back to index 0, so the result is always a valid index.
        return 0;
    }
}

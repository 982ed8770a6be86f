/*
 * Keeps effect factories in registration order and answers every query by building throwaway
 * instances: listing, lookup and default-id calls each construct and dispose effects just to read
 * their Id or metadata. Id matching is case-insensitive, and the first factory doubles as the
 * fallback default.
 */
namespace TorroNex.Rendering;

public sealed class EffectRegistry
{
    private readonly List<Func<IEffect>> _factories;

    public EffectRegistry(params Func<IEffect>[] factories)
    {
        if (factories.Length == 0)
            throw new ArgumentException("At least one effect must be registered.", nameof(factories));
        _factories = factories.ToList();
    }

    public IReadOnlyList<EffectDescriptor> Descriptors()
    {
        var result = new List<EffectDescriptor>(_factories.Count);
        foreach (var factory in _factories)
        {
            using var effect = factory();
            result.Add(new EffectDescriptor(effect.Id, effect.DisplayName, effect.Parameters));
        }
        return result;
    }

    public bool Contains(string id) => _factories.Any(f => Matches(f, id));

    /// <summary>Id of the registry's default effect (used when a requested id is unknown).</summary>
    public string DefaultId()
    {
        using var e = _factories[0]();
        return e.Id;
    }

    /// <summary>Constructs a fresh, uninitialized instance of the effect with the given id.</summary>
    public IEffect Create(string id)
    {
        foreach (var factory in _factories)
        {
            // Each non-matching candidate is disposed before the next is built; if none matches, a
            // fresh instance from the first factory is returned instead of null.
            var candidate = factory();
            if (string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase))
                return candidate;
            candidate.Dispose();
        }
        return _factories[0]();
    }

    private static bool Matches(Func<IEffect> factory, string id)
    {
        using var probe = factory();
        return string.Equals(probe.Id, id, StringComparison.OrdinalIgnoreCase);
    }
}

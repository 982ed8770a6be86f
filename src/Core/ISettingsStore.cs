/*
 * Contract for loading and saving SaverSettings, implemented by the registry and in-memory stores.
 */
namespace TorroNex.Core;

public interface ISettingsStore
{
    SaverSettings Load();
    void Save(SaverSettings settings);
}

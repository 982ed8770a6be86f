using System.Runtime.CompilerServices;

namespace TorroNex.Tests;

/// <summary>
/// Tests that open X windows share one collection so they run one after another: parallel
/// display connections under Xvfb fail now and then.
/// </summary>
[CollectionDefinition("Display", DisableParallelization = true)]
public class DisplayCollection
{
}

internal static class TestEnvironment
{
    /// <summary>
    /// Points HOME (Mono's registry) at a scratch folder before any test runs, so no test reads
    /// or writes the user's real settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseScratchHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "TorroNex.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(home, ".mono", "registry"));
    }
}

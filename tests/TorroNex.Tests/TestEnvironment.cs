namespace TorroNex.Tests;

/// <summary>
/// Tests that open X windows share one collection so they run one after another: parallel
/// display connections under Xvfb fail now and then.
/// </summary>
[CollectionDefinition("Display", DisableParallelization = true)]
public class DisplayCollection
{
}

namespace TorroNex.Core;

/// <summary>Auto-update constants. The feed URL is the single place to change if production moves.</summary>
public static class UpdateConfig
{
    /// <summary>
    /// Feed root, used unless the FA_UPDATE_FEED environment variable is set.
    /// </summary>
    public const string FeedUrl = "https://updates.example/screensaver/stable/";
    /// <summary>Minimum time between automatic checks (UTC), shared between the /s and /c processes.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(20);
}

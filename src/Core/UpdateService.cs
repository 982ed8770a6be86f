using Velopack;
using Velopack.Sources;

namespace TorroNex.Core;

/// <summary>Velopack update check + stage-and-apply, gated to at most once per <see cref="UpdateConfig.CheckInterval"/>.</summary>
public static class UpdateService
{
    /// <summary>True when at least <see cref="UpdateConfig.CheckInterval"/> has passed since <paramref name="lastCheckUtc"/>.</summary>
    public static bool DueForCheck(DateTime lastCheckUtc, DateTime nowUtc) => nowUtc - lastCheckUtc >= UpdateConfig.CheckInterval;

    // Test/QA override: FA_UPDATE_FEED=<local folder|http URL> switches the update source.
    // Unset in production.
    private static string FeedLocation =>
        Environment.GetEnvironmentVariable("FA_UPDATE_FEED") ?? UpdateConfig.FeedUrl;

    /// <summary>
    /// Any location starting with "http", https included, is read as a web feed; anything else is a
    /// local folder path.
    /// </summary>
    private static IUpdateSource CreateSource()
    {
        var feed = FeedLocation;
        return feed.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? new SimpleWebSource(feed)
            : new SimpleFileSource(new DirectoryInfo(feed));
    }

    /// <summary>
    /// Set only after a download completes. It is static per process, so the apply methods act only
    /// on what this process fetched.
    /// </summary>
    private static UpdateInfo? _pending;

    /// <summary>Check the feed and, if not throttled, download the update so it can be applied on exit or immediately.</summary>
    /// <param name="store">Registry store persisting the LastCheckUtc throttle shared by the /s and /c processes.</param>
    /// <param name="force">Bypass the throttle (used by headless /update).</param>
    public static async Task RunUpdateCheckAsync(RegistrySettingsStore store, bool force)
    {
        try
        {
            // The MinValue from a missing timestamp makes this due. Force skips only this gate.
            if (!force && !DueForCheck(store.GetLastUpdateCheckUtc(), DateTime.UtcNow)) return;
            var mgr = new UpdateManager(CreateSource());
            // When not installed, the time is still recorded, so the check isn't repeated on every
            // launch.
            if (!mgr.IsInstalled) { store.SetLastUpdateCheckUtc(DateTime.UtcNow); return; }

            var info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            // Recorded only after the feed answered, so a check that throws is retried on the next
            // launch.
            store.SetLastUpdateCheckUtc(DateTime.UtcNow);
            if (info is null) return;

            await mgr.DownloadUpdatesAsync(info).ConfigureAwait(false);
            _pending = info;
        }
        catch (Exception ex) { Log.Error("update check", ex); }
    }

    // Fire-and-forget: Velopack detaches an updater process that waits for us to exit, then silently swaps in the staged release without restarting.
    public static void ApplyPendingOnExit()
    {
        // Does nothing unless this process downloaded an update.
        if (_pending is null) return;
        try { new UpdateManager(CreateSource()).WaitExitThenApplyUpdates(_pending.TargetFullRelease, true, false); }
        catch (Exception ex) { Log.Error("apply update on exit", ex); }
    }

    // Hidden /update path: check, then apply synchronously (Velopack applies + relaunches).
    public static async Task RunHeadlessAsync(RegistrySettingsStore store)
    {
        await RunUpdateCheckAsync(store, force: true).ConfigureAwait(false);
        // Returns normally when no update was found. Otherwise ApplyUpdatesAndExit ends the
        // process.
        if (_pending is null) return;
        try { new UpdateManager(CreateSource()).ApplyUpdatesAndExit(_pending.TargetFullRelease); }
        catch (Exception ex) { Log.Error("headless apply", ex); }
    }
}

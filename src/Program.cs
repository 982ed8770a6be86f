/*
 * Entry point: runs Velopack's startup hook, loads the stored settings after a legacy migration,
 * builds the effect registry, and hands control to one host chosen from the arguments. Returns 0
 * once that host returns, or 1 after any exception is logged and its message is written to
 * standard error.
 */
using TorroNex.Core;
using TorroNex.Effects;
using TorroNex.Hosts;
using Velopack;

namespace TorroNex;

public static class Program
{
    /// <summary>
    /// CommandLine.Parse reads only the first letter, so the longer commands (/update, /dev,
    /// /screenshot) are matched here first and everything else goes through it.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // This call sits outside the try, so a failure here does not become exit code 1.
        // Uninstalling also removes the update task through the callback.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => UpdateTask.Remove()).Run();
        try
        {
            var store = new RegistrySettingsStore();
            store.MigrateLegacyIfNeeded();
            var settings = store.Load();
            var registry = EffectCatalog.Create();
            // Lower-cased only for the switch, so /DEV matches. CommandLine.Parse still gets the
            // untouched args, and with no arguments the empty string matches no case.
            var command = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            switch (command)
            {
                case "/update":
                    UpdateService.RunHeadlessAsync(store).GetAwaiter().GetResult();
                    return 0;
                case "/dev":
                    WindowHost.Run(registry, settings, args.Length > 1 ? args[1] : null);
                    return 0;
                case "/screenshot":
                    // Needs both an effect id and an output path; with fewer arguments the index
                    // throws and the catch returns 1.
                    ScreenshotHost.Run(registry, settings, args[1], args[2]);
                    return 0;
            }

            var mode = CommandLine.Parse(args);
            if (mode.Kind == LaunchKind.Show) ShowHost.Run(registry, settings);
            else if (mode.Kind == LaunchKind.Preview) PreviewHost.Run(registry, settings, mode.WindowHandle);
            else SettingsForm.Run(store, settings, registry, mode.WindowHandle);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("main", ex);
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

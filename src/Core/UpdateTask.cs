using System.Diagnostics;

namespace TorroNex.Core;

/// <summary>Keeps the daily headless update task registered and pointed at the current launcher path.</summary>
public static class UpdateTask
{
    public const string TaskName = "TorroNex Update";

    /// <summary>The per-user updater launcher path under the Velopack root %LOCALAPPDATA%\TorroNex.</summary>
    public static string ResolveUpdateExePath(string localAppData) =>
        Path.Combine(localAppData, @"TorroNex\current\TorroNex.exe");

    /// <summary>
    /// The inner escaped quotes keep a path with spaces as one token: C:\My Apps\TorroNex.exe
    /// becomes /TR "\"C:\My Apps\TorroNex.exe\" /update". /F overwrites an existing task, so this
    /// both creates and repairs it.
    /// </summary>
    public static string BuildCreateArgs(string exePath, string taskName) =>
        $"/Create /TN \"{taskName}\" /TR \"\\\"{exePath}\\\" /update\" /SC DAILY /F";

    public static string BuildDeleteArgs(string taskName) => $"/Delete /TN \"{taskName}\" /F";

    /// <summary>True when the task XML's Command doesn't already point at the expected update launcher.</summary>
    public static bool NeedsRepair(string taskXml, string expectedExe)
    {
        // A missing task (null XML) or one pointing elsewhere needs repair. Only the command path
        // is compared, not its arguments.
        var cmd = ExtractCommand(taskXml);
        return cmd is null || !string.Equals(cmd, expectedExe, StringComparison.OrdinalIgnoreCase);
    }

    private static string? ExtractCommand(string taskXml)
    {
        if (string.IsNullOrWhiteSpace(taskXml)) return null;
        const string open = "<Command>", close = "</Command>";
        int i = taskXml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        i += open.Length;
        int j = taskXml.IndexOf(close, i, StringComparison.OrdinalIgnoreCase);
        if (j < 0) return null;
        // Plain text search for the first Command element, e.g.
        // "<Command>\"C:\a\TorroNex.exe\"</Command>" yields C:\a\TorroNex.exe.
        return taskXml[i..j].Trim().Trim('"');
    }

    public static void Ensure()
    {
        try
        {
            var exe = ResolveUpdateExePath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // With no launcher at the expected path, no task is registered.
            if (!File.Exists(exe)) return;
            if (!NeedsRepair(QueryTaskXml(), exe)) return;
            RunSchtasks(BuildCreateArgs(exe, TaskName));
            Log.Info($"registered update task -> {exe}");
        }
        catch (Exception ex) { Log.Error("ensure update task", ex); }
    }

    public static void Remove()
    {
        try { RunSchtasks(BuildDeleteArgs(TaskName)); }
        catch (Exception ex) { Log.Error("remove update task", ex); }
    }

    private static string? QueryTaskXml()
    {
        var psi = new ProcessStartInfo("schtasks.exe", $"/Query /TN \"{TaskName}\" /XML ONE")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        if (p is null) return null;
        // Output is read before waiting, so a full pipe can't stall the child.
        var outText = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit, such as when the task doesn't exist, returns null.
        return p.ExitCode == 0 ? outText : null;
    }

    private static void RunSchtasks(string args)
    {
        var psi = new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi);
        p?.WaitForExit();
    }
}

/*
 * Tests the scheduled update task and the update interval. It covers the schtasks argument string,
 * the check on whether an existing task's XML needs repair, and when an update check is due. A
 * full Ensure and Remove cycle runs against a schtasks.exe found in a stubs folder. That test puts
 * the stubs folder first on PATH, points SCHTASKS_DIR under HOME, and reads the task file written
 * there.
 */
using TorroNex.Core;

namespace TorroNex.Tests;

public class UpdateTaskTests
{
    /// <summary>The schtasks.exe stand-in in stubs/, found by walking up from the test output.</summary>
    private static string StubsFolder()
    {
        // Climbs from the test output directory through each parent until one holds
        // stubs/schtasks.exe, and throws once the root is passed without a match.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "schtasks.exe")))
                return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/schtasks.exe");
    }

    [Fact]
    public void Create_args_quote_the_path_and_overwrite_the_task() =>
        Assert.Equal(@"/Create /TN ""TorroNex Update"" /TR ""\""C:\My Apps\TorroNex.exe\"" /update"" /SC DAILY /F",
            UpdateTask.BuildCreateArgs(@"C:\My Apps\TorroNex.exe", UpdateTask.TaskName));

    /// <summary>
    /// Repair is needed for null XML, XML with no command, a command naming another path, or an
    /// unclosed Command element. The one passing case has the launcher path inside a Command
    /// element, with extra spaces and different letter case.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("<Task></Task>", true)]
    [InlineData("<Command>\"C:\\B\\TorroNex.exe\"</Command>", true)]
    [InlineData("<Exec><command> \"c:\\a\\torronex.exe\" </command><Arguments>/x</Arguments></Exec>", false)]
    [InlineData("<Command>C:\\a\\TorroNex.exe", true)]
    public void Needs_repair_unless_the_command_is_the_launcher(string? xml, bool repair) =>
        Assert.Equal(repair, UpdateTask.NeedsRepair(xml!, @"C:\a\TorroNex.exe"));

    [Fact]
    public void Update_check_is_due_once_the_interval_has_passed()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        // One second short of the interval is not due, while exactly the interval is, so the
        // comparison is inclusive; DateTime.MinValue is due as well.
        Assert.False(UpdateService.DueForCheck(now - UpdateConfig.CheckInterval + TimeSpan.FromSeconds(1), now));
        Assert.True(UpdateService.DueForCheck(now - UpdateConfig.CheckInterval, now));
        Assert.True(UpdateService.DueForCheck(DateTime.MinValue, now));
    }

    [Fact]
    public void Ensure_registers_the_task_through_schtasks_and_repairs_a_stale_command()
    {
        var tasks = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "schtasks");
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
        Environment.SetEnvironmentVariable("PATH", StubsFolder() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var exe = UpdateTask.ResolveUpdateExePath(localAppData);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "");
        var taskFile = Path.Combine(tasks, UpdateTask.TaskName);

        UpdateTask.Ensure();
        Assert.Contains($"\"{exe}\" /update", File.ReadAllText(taskFile));

        // Replaces the task's command with another path, so the second Ensure must notice the
        // stale command and rewrite it with this exe.
        File.WriteAllText(taskFile, "DAILY\n\"/elsewhere/TorroNex.exe\" /update\n");
        UpdateTask.Ensure();
        Assert.Contains($"\"{exe}\" /update", File.ReadAllText(taskFile));

        UpdateTask.Remove();
        Assert.False(File.Exists(taskFile));
    }
}

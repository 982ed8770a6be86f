using TorroNex.Core;

namespace TorroNex.Tests;

public class UpdateTaskTests
{
    /// <summary>The schtasks.exe stand-in in stubs/, found by walking up from the test output.</summary>
    private static string StubsFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "schtasks.exe")))
                return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/schtasks.exe");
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

        File.WriteAllText(taskFile, "DAILY\n\"/elsewhere/TorroNex.exe\" /update\n");
        UpdateTask.Ensure();
        Assert.Contains($"\"{exe}\" /update", File.ReadAllText(taskFile));

        UpdateTask.Remove();
        Assert.False(File.Exists(taskFile));
    }
}

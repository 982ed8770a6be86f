using System.Globalization;

namespace TorroNex.Core;

/// <summary>Append-only diagnostic log in %TEMP%. Swallows all IO failures.</summary>
public static class Log
{
    /// <summary>
    /// One fixed file in the temp folder, shared by every process of the saver.
    /// </summary>
    private static readonly string Path =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TorroNex.log");

    public static void Info(string message) => Write(message);

    public static void Error(string context, Exception ex) => Write($"ERROR {context}: {ex}");

    private static void Write(string line)
    {
        try
        {
            // Local time in invariant sortable form. Each call opens, appends to and closes the
            // file.
            File.AppendAllText(Path, $"[{DateTime.Now.ToString("s", CultureInfo.InvariantCulture)}] {line}\n");
        }
        catch { /* logging must never break the saver */ }
    }
}

/*
 * Checks CommandLine.Parse on a table of argument lists. The letter after one leading slash or
 * dash sets the kind, in either case. The handle comes from the next argument or from after a
 * colon, in decimal or 0x hex.
 */
using TorroNex.Core;

namespace TorroNex.Tests;

public class CommandLineTests
{
    [Theory]
    [InlineData(new[] { "/s" }, LaunchKind.Show, 0)]
    [InlineData(new[] { "-S" }, LaunchKind.Show, 0)]
    [InlineData(new[] { "/p", "123" }, LaunchKind.Preview, 123)]
    [InlineData(new[] { "/p:456" }, LaunchKind.Preview, 456)]
    [InlineData(new[] { "/p", "0x1A" }, LaunchKind.Preview, 26)]
    [InlineData(new[] { "/p:", "5" }, LaunchKind.Preview, 0)]
    [InlineData(new[] { "/p", "zz" }, LaunchKind.Preview, 0)]
    [InlineData(new[] { "/preview", "7" }, LaunchKind.Preview, 7)]
    [InlineData(new[] { "/c:0X10" }, LaunchKind.Configure, 16)]
    [InlineData(new[] { "-config", "789" }, LaunchKind.Configure, 789)]
    [InlineData(new[] { "//s" }, LaunchKind.Configure, 0)]
    [InlineData(new[] { "/:s" }, LaunchKind.Configure, 0)]
    [InlineData(new[] { "/x", "12" }, LaunchKind.Configure, 0)]
    [InlineData(new[] { "  " }, LaunchKind.Configure, 0)]
    [InlineData(new[] { "/" }, LaunchKind.Configure, 0)]
    [InlineData(new string[0], LaunchKind.Configure, 0)]
    public void Parse_reads_the_first_letter_and_the_handle(string[] args, LaunchKind kind, long handle)
    {
        var mode = CommandLine.Parse(args);

        Assert.Equal(kind, mode.Kind);
        // WindowHandle is an nint; the cast lets it compare with the long in the data.
        Assert.Equal(handle, (long)mode.WindowHandle);
    }
}

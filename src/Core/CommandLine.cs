/*
 * Turns the arguments Windows passes to a screensaver into a LaunchMode. Only the first argument's
 * first letter after an optional '/' or '-' is read, and a window handle may follow after a colon
 * or as the second argument. Parse hands that handle text to ParseHandle. Empty or unknown input
 * falls back to configuration with no parent window.
 */
using System.Globalization;

namespace TorroNex.Core;

/// <summary>
/// Interprets Windows screensaver launch arguments. Windows historically sends slashes
/// when launching a saver, while modern host programs sometimes use dashes or colons.
/// </summary>
public static class CommandLine
{
    public static LaunchMode Parse(string[] args)
    {
        if (args == null || args.Length == 0) return LaunchMode.Configure(0);

        var first = args[0]?.Trim() ?? string.Empty;
        if (first.Length == 0) return LaunchMode.Configure(0);

        // Strips one leading '/' or '-', so "/p:1234" gives "p:1234", and a bare "s" is accepted
        // too.
        var body = first[0] == '/' || first[0] == '-' ? first[1..] : first;
        if (body.Length == 0) return LaunchMode.Configure(0);

        string command;
        string? inline = null;

        // Handle both '/p:<hwnd>' and '/p <hwnd>'.
        var colon = body.IndexOf(':');
        if (colon >= 0)
        {
            command = body[..colon];
            inline = body[(colon + 1)..];
        }
        else
        {
            command = body;
        }

        // Only the first letter counts, so "/save" shows the saver; ":5" leaves an empty command
        // and falls to configuration.
        var c = char.ToLowerInvariant(command.Length > 0 ? command[0] : ' ');
        switch (c)
        {
            case 'p':
                // "/p:" gives an empty, non-null inline value, so the second argument is not read
                // and the handle is 0.
                return LaunchMode.Preview(ParseHandle(inline ?? NextToken(args)));
            case 'c':
                return LaunchMode.Configure(ParseHandle(inline ?? NextToken(args)));
            default:
                // /s shows the saver; anything unrecognised opens configuration.
                return c == 's' ? LaunchMode.Show() : LaunchMode.Configure(0);
        }
    }

    private static string? NextToken(string[] args)
        => args.Length > 1 ? args[1] : null;

    /// <summary>
    /// Returns 0 for blank or unparseable text; "0x1A" parses its hex digits to 26, and "0x" alone
    /// fails to 0.
    /// </summary>
    private static nint ParseHandle(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return 0;
        token = token.Trim();

        bool hex = token.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        var digits = hex ? token[2..] : token;
        var style = hex ? NumberStyles.HexNumber : NumberStyles.Integer;

        if (!long.TryParse(digits, style, CultureInfo.InvariantCulture, out var value))
            return 0;

        return (nint)value;
    }
}

/*
 * Each level prints one line: a grey local HH:mm:ss time, the level padded to six characters in
 * bold color, and the message in white.
 */
namespace Telrarix.Laser.Server;

using Spectre.Console;

/// <summary>
/// Console log of the server, written through AnsiConsole.
/// </summary>
public static class Logger
{
    public static void Info(string message) => Write("INFO", Color.Cyan1, message);

    public static void Success(string message) => Write("OK", Color.Chartreuse2, message);

    public static void Warning(string message) => Write("WARN", Color.Yellow1, message);

    public static void Error(string message) => Write("ERROR", Color.Red1, message);

    /// <summary>
    /// The exception's ToString follows, so its type, message and stack trace appear.
    /// </summary>
    public static void Exception(string message, Exception exception) => Write("ERROR", Color.Red1, message + ": " + exception);

    private static void Write(string level, Color color, string message)
    {
        // Paragraph text is not parsed as markup, so brackets in the time stamp or message print
        // as typed.
        AnsiConsole.Write(new Paragraph()
            .Append($"[{DateTime.Now:HH:mm:ss}] ", new Style(Color.Grey))
            .Append($"{level,-6}", new Style(color, decoration: Decoration.Bold))
            .Append(message + "\n", new Style(Color.White)));
    }
}

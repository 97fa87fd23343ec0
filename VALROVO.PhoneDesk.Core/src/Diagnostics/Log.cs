namespace VALROVO.PhoneDesk.Core.Diagnostics;

/// <summary>
/// The app's log: one line per entry, appended to phonedesk.log in the local app-data
/// "VALROVO PhoneDesk" folder. Safe from any thread; a failed write is dropped, never thrown.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALROVO PhoneDesk", "phonedesk.log");

    public static void Info(string area, string text) => Write("INFO", area, text);

    public static void Warn(string area, string text) => Write("WARN", area, text);

    public static void Error(string area, string text, Exception? e = null)
        => Write("ERROR", area, e is null ? text : $"{text}: {e}");

    private static void Write(string level, string area, string text)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{area}] {text.ReplaceLineEndings(" | ")}{Environment.NewLine}";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line);
            }
        }
        catch (Exception)
        {
            // Logging must never break a call or a text.
        }
    }
}

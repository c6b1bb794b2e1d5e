// Stand-in for the outside library ServiceLib: its log writer.
namespace ServiceLib.Common;

/// <summary>Writes the program's log, one file a day under the config folder, and hands each line to listeners (the log view).</summary>
public static class Logging
{
    private static readonly Lock Gate = new();

    public static event Action<string>? Logged;

    public static void SaveLog(string strContent)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {strContent}";
        try
        {
            lock (Gate)
            {
                var dir = Utils.GetConfigPath("guiLogs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd}.txt"), line + Environment.NewLine);
            }
        }
        catch
        {
            // A log that cannot be written must not break the caller.
        }
        Logged?.Invoke(line);
    }

    public static void SaveLog(string strTitle, Exception ex)
    {
        SaveLog($"{strTitle}: {ex}");
    }
}

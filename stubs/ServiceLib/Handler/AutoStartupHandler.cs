// Stand-in for the outside library ServiceLib: its start-with-the-session handler.
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib.Handler;

/// <summary>Starts the program with the user's session: an XDG autostart entry on Linux.</summary>
public static class AutoStartupHandler
{
    public static Task<bool> UpdateTask(Config config)
    {
        try
        {
            if (!Utils.IsLinux())
            {
                return Task.FromResult(false);
            }
            var program = Environment.ProcessPath ?? "";
            var name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? Path.GetFileNameWithoutExtension(program);
            // Started through the dotnet host, the entry names the host and the program's assembly.
            var exec = Path.GetFileNameWithoutExtension(program) == "dotnet"
                ? $"\"{program}\" \"{Environment.GetCommandLineArgs()[0]}\""
                : $"\"{program}\"";
            var entry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "autostart", name + ".desktop");
            if (config.GuiItem.AutoRun)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
                File.WriteAllText(entry, $"[Desktop Entry]\nType=Application\nName={name}\nExec={exec}\nX-GNOME-Autostart-enabled=true\n");
            }
            else
            {
                File.Delete(entry);
            }
            Logging.SaveLog($"Autostart {(config.GuiItem.AutoRun ? "set" : "removed")}: {entry}");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AutoStartupHandler.UpdateTask", ex);
            return Task.FromResult(false);
        }
    }
}

using System.Diagnostics;

namespace ServiceLib.Common;

public static class ProcUtils
{
    /// <summary>Starts a program and returns its process id, or null when it could not start.</summary>
    public static int? ProcessStart(string fileName, string arguments = "", string? dir = null)
    {
        try
        {
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = dir ?? "",
                UseShellExecute = false,
            });
            return proc?.Id;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ProcUtils.ProcessStart", ex);
            return null;
        }
    }
}

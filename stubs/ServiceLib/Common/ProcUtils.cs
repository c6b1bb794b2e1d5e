// Stand-in for the outside library ServiceLib: its process starter.
using System.Diagnostics;

namespace ServiceLib.Common;

public static class ProcUtils
{
    /// <summary>Starts a program, or opens a file or link with its default program; returns the process id, or null when nothing started.</summary>
    public static int? ProcessStart(string fileName, string arguments = "", string? dir = null)
    {
        try
        {
            Logging.SaveLog($"Start {fileName} {arguments}".TrimEnd());
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = dir ?? "",
                UseShellExecute = true,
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

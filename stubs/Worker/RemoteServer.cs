// Stand-in for the remote proxy servers the share links point at: a second v2ray on loopback,
// started with the stand-in backend and stopped with it.
using System.Diagnostics;

namespace Worker;

/// <summary>
/// Starts v2ray from V2RAY_PATH or PATH with the config; a failed start gives an instance with no
/// process, and Dispose or process exit kills it.
/// </summary>
internal sealed class RemoteServer : IDisposable
{
    private readonly Process? _process;

    private RemoteServer(Process? process) => _process = process;

    public static RemoteServer Start(string config)
    {
        try
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("V2RAY_PATH") is { Length: > 0 } path ? path : "v2ray")
            {
                UseShellExecute = false,
            };
            info.ArgumentList.Add("-config");
            info.ArgumentList.Add(config);
            var process = Process.Start(info);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop(process);
            Console.WriteLine($"Remote v2ray started ({config})");
            return new RemoteServer(process);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Remote v2ray not started: {ex.Message}");
            return new RemoteServer(null);
        }
    }

    private static void Stop(Process? process)
    {
        try
        {
            if (process is { HasExited: false })
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose() => Stop(_process);
}

/*
 * Starts the Worker build under dotnet, queues every line it prints, and blocks until the port of
 * the backup subscription API URL accepts TCP connections. CodeFor searches those lines for the
 * latest mailed verification code. Dispose asks for a clean exit with SIGTERM and kills the whole
 * process tree if that takes over 10 seconds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Obvora.Core;

namespace Obvora.Tests;

/// <summary>Runs the stand-in backend (stubs/Worker) on the settings' port for the test run, and keeps what it prints.</summary>
public sealed partial class StandInBackend : IDisposable
{
    private readonly Process _process;
    public ConcurrentQueue<string> Output { get; } = new();

    public StandInBackend()
    {
        var root = AppContext.BaseDirectory;
        // Climbs from the test output folder until a folder holds Program.slnx.
        while (!File.Exists(Path.Combine(root, "Program.slnx")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }
        // Picks the Worker build of the tests' own configuration, judged by a /Release/ segment in
        // their path.
        var configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(root, "stubs", "Worker", "bin", configuration, "net10.0", "Worker.dll"));
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) Output.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        var port = new Uri(AppSecrets.Instance.SubscriptionApiBackupBaseUrl).Port;
        // Polls up to 300 times at 100 ms apart, about 30 seconds, before giving up.
        for (var i = 0; i < 300 && !Listening(port); i++)
        {
            Thread.Sleep(100);
        }
        if (!Listening(port))
        {
            // Stops the process before throwing, since a throwing constructor leaves no object to
            // dispose.
            Dispose();
            throw new InvalidOperationException("The stand-in backend did not start: " + string.Join("\n", Output));
        }
    }

    internal static bool Listening(int port)
    {
        try
        {
            using var probe = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>The last verification code the backend "mailed" to an address.</summary>
    public string CodeFor(string email) =>
        Output.Select(l => MailLine().Match(l)).Last(m => m.Success && m.Groups[1].Value == email).Groups[2].Value;

    [GeneratedRegex(@"^mail to (\S+): your verification code is (\d{6})$")]
    private static partial Regex MailLine();

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    public void Dispose()
    {
        // SIGTERM, so the backend stops its remote v2ray with itself.
        kill(_process.Id, 15);
        if (!_process.WaitForExit(10_000))
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }
    }
}

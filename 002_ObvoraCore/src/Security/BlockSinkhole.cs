using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;

namespace Obvora.Core.Security;

/// <summary>
/// A loopback TCP socket that accepts each connection, resets it at once and counts it as a
/// blocked hit.
/// </summary>
public static class BlockSinkhole
{
    private static readonly object Gate = new();
    private static TcpListener? _listener;

    /// <summary>The loopback port, starting the listener on first use. Zero if it could not start.</summary>
    public static int EnsureStarted()
    {
        lock (Gate)
        {
            if (_listener is not null)
            {
                return ((IPEndPoint)_listener.LocalEndpoint).Port;
            }

            try
            {
                // Port 0 lets the OS pick a free port. Callers must use the returned value.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                // The backlog of 64 limits how many pending connections can queue before new ones
                // are refused.
                listener.Start(64);
                _listener = listener;
                // The loop runs for the process lifetime. It is fire-and-forget, so its failures
                // only reach the log.
                _ = Task.Run(() => AcceptLoopAsync(listener));
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Logging.SaveLog($"Obvora: secure browsing sinkhole on 127.0.0.1:{port}");
                return port;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Obvora.BlockSinkhole", ex);
                return 0;
            }
        }
    }

    private static async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync();

                // Close with RST rather than FIN so the client gives up at once.
                client.Client.LingerState = new LingerOption(true, 0);
                // Every accepted connection counts as one hit, whatever it sends.
                BlockStats.RecordHit();
            }
            catch (ObjectDisposedException)
            {
                // The listener was disposed, so the loop ends.
                break;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Obvora.BlockSinkhole.accept", ex);

                // A persistent accept error would otherwise spin.
                await Task.Delay(200);
            }
        }
    }
}

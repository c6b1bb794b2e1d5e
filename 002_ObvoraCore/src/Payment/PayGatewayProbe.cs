using System.Collections.Concurrent;
using System.Net.Sockets;
using ServiceLib.Common;

namespace Obvora.Core.Payment;

/// <summary>
/// Picks the pay host a checkout opens on: the order's pay URL is moved onto the first pay base
/// that answers, and stays as given when none does.
/// </summary>
public sealed class PayGatewayProbe
{
    public static PayGatewayProbe Instance => _instance.Value;
    private static readonly Lazy<PayGatewayProbe> _instance = new(() => new PayGatewayProbe());

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ResultLifetime = TimeSpan.FromMinutes(5);

    private readonly ConcurrentDictionary<string, Task<(bool Answers, DateTimeOffset At)>> _probes = new();

    /// <summary>Starts probing the bases in the background, so a later checkout finds the answers ready.</summary>
    public void Warm(IReadOnlyList<string> bases)
    {
        foreach (var b in PayGatewaySelection.Normalize(bases))
        {
            _ = ProbeAsync(b);
        }
    }

    public async Task<string> ResolveAsync(string payUrl, IReadOnlyList<string> bases)
    {
        if (!Uri.TryCreate(payUrl, UriKind.Absolute, out var pay))
        {
            return payUrl;
        }
        foreach (var b in PayGatewaySelection.Normalize(bases))
        {
            if (await ProbeAsync(b))
            {
                return b + pay.PathAndQuery;
            }
        }
        return payUrl;
    }

    private async Task<bool> ProbeAsync(string baseUrl)
    {
        var probe = _probes.AddOrUpdate(baseUrl, Connect,
            (key, existing) => existing.IsCompleted && DateTimeOffset.UtcNow - existing.Result.At > ResultLifetime ? Connect(key) : existing);
        return (await probe).Answers;
    }

    /// <summary>A host answers when its https port takes a connection within the timeout.</summary>
    private static async Task<(bool, DateTimeOffset)> Connect(string baseUrl)
    {
        var uri = new Uri(baseUrl);
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(ProbeTimeout);
            await client.ConnectAsync(uri.Host, uri.Port, timeout.Token);
            return (true, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            Logging.SaveLog($"Obvora: pay host {uri.Host} does not answer ({ex.GetType().Name})");
            return (false, DateTimeOffset.UtcNow);
        }
    }
}

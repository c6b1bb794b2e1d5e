using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Obvora.Core;
using Obvora.Core.Entitlement;
using Obvora.Core.Security;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.ViewModels;

namespace Obvora.Tests.Core;

/// <summary>Connects through Debian's v2ray: a second v2ray on loopback is the remote server.</summary>
public sealed class ProxyCoreTests : IDisposable
{
    private readonly Process _remote;
    private readonly HttpListener _site = new();
    private readonly int _remotePort = FreePort();
    private readonly string _siteUrl;

    public ProxyCoreTests()
    {
        var sitePort = FreePort();
        _siteUrl = $"http://127.0.0.1:{sitePort}/";
        _site.Prefixes.Add(_siteUrl);
        _site.Start();
        _ = ServeAsync();

        var file = Path.Combine(TestSetup.ConfigDir, "remote.json");
        File.WriteAllText(file, "{\"inbounds\":[{\"port\":" + _remotePort + ",\"listen\":\"127.0.0.1\",\"protocol\":\"vmess\",\"settings\":{\"clients\":[{\"id\":\"" + Links.Uuid
            + "\",\"alterId\":0}]}}],\"outbounds\":[{\"protocol\":\"freedom\"}]}");
        _remote = Process.Start(new ProcessStartInfo("v2ray", ["-config", file]) { RedirectStandardOutput = true })!;
        for (var i = 0; i < 50 && !StandInBackend.Listening(_remotePort); i++)
        {
            Thread.Sleep(100);
        }
    }

    private async Task ServeAsync()
    {
        while (_site.IsListening)
        {
            try
            {
                var context = await _site.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(new string('x', 50_000)));
                context.Response.Close();
            }
            catch (Exception) when (!_site.IsListening)
            {
                return;
            }
        }
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _remote.Kill();
        _site.Close();
    }

    [AvaloniaFact]
    public async Task Connect_carries_traffic_reports_latency_and_statistics_and_stops()
    {
        EntitlementCoordinator.InstallAccessHooks();
        var config = AppManager.Instance.Config;
        config.Inbound[0].LocalPort = FreePort();
        config.SpeedTestItem.SpeedPingTestUrl = _siteUrl;
        StatusBarViewModel.Instance.SelectedRouting = StatusBarViewModel.Instance.RoutingItems.First(r => r.Id == "global");
        Assert.Equal(1, await ConfigHandler.AddBatchServers(config, Links.Vmess("Remote", _remotePort), "core-test", true));
        var server = (await AppManager.Instance.ProfileItems("core-test"))!.Single();
        config.IndexId = server.IndexId;
        var stats = new List<ServerSpeedItem>();
        using var _ = AppEvents.DispatcherStatisticsRequested.AsObservable().Subscribe(new Collect(stats));

        var main = new MainWindowViewModel();
        await main.Reload();

        Assert.True(CoreManager.Instance.IsRunningFor(server.IndexId));
        Assert.True(main.BlReloadEnabled);
        Assert.Equal(server.GetSummary(), StatusBarViewModel.Instance.RunningServerDisplay);
        var written = File.ReadAllText(Path.Combine(TestSetup.ConfigDir, "config.json"));
        Assert.Contains("\"tag\": \"proxy\"", written);
        Assert.DoesNotContain(SecureBrowsing.SinkholeTag, written);
        Assert.False(ProductCoreConfig.IsStale);

        // A window of another test may still restart the core once for its own settings; a
        // request cut by that restart is made again.
        using var http = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{config.Inbound[0].LocalPort + 1}") });
        var body = "";
        for (var i = 0; i < 3 && body.Length == 0; i++)
        {
            try
            {
                body = await http.GetStringAsync(_siteUrl, TestContext.Current.CancellationToken);
            }
            catch (HttpRequestException)
            {
                await Task.Delay(500, TestContext.Current.CancellationToken);
            }
        }
        Assert.Equal(50_000, body.Length);

        await StatusBarViewModel.Instance.TestServerAvailability();
        for (var i = 0; i < 2 && !StatusBarViewModel.Instance.RunningInfoDisplay.EndsWith(" ms, none"); i++)
        {
            await StatusBarViewModel.Instance.TestServerAvailability();
        }
        Assert.Matches(@"^\d+ ms, none$", StatusBarViewModel.Instance.RunningInfoDisplay);
        Assert.Contains((await ProfileExManager.Instance.GetProfileExs()), e => e.IndexId == server.IndexId && e.Delay > 0);

        for (var i = 0; i < 40 && !stats.Any(s => s.ProxyDown > 0); i++)
        {
            await Task.Delay(100, TestContext.Current.CancellationToken);
        }
        Assert.Contains(stats, s => s.ProxyDown > 0 && s.ProxyUp > 0);

        ProfileAccessHooks.CanActivate = _ => false;
        try
        {
            Assert.True(await CoreManager.Instance.EnforceProfileAccessAsync());
            Assert.False(CoreManager.Instance.IsRunning);
            await main.Reload();
            Assert.False(CoreManager.Instance.IsRunning);
        }
        finally
        {
            EntitlementCoordinator.InstallAccessHooks();
        }

        await main.Reload();
        Assert.True(CoreManager.Instance.IsRunningFor(server.IndexId));
        await CoreManager.Instance.CoreStop();
        Assert.False(CoreManager.Instance.IsRunningFor(server.IndexId));
        Assert.Null(CoreManager.Instance.RunningProfile);
        // The remote of this server ends with the test, so it is not left selected for others.
        await ServiceLib.Helper.SQLiteHelper.Instance.DeleteAsync(server);
        config.IndexId = "";
    }

    private sealed class Collect(List<ServerSpeedItem> items) : IObserver<ServerSpeedItem>
    {
        public void OnNext(ServerSpeedItem value) { lock (items) items.Add(value); }
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}

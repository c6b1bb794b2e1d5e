using System.Net;
using System.Text;
using Obvora.Core;
using Obvora.Core.Config;
using Obvora.Core.Crypto;
using Obvora.Core.Nodes;
using ServiceLib.Manager;

namespace Obvora.Tests.Core;

public class FreeServerRefreshTests
{
    [Fact]
    public void Sanitize_keeps_share_links_and_counts_the_rest()
    {
        var result = RemoteConfigContentPolicy.SanitizeForImport("ecfg6_en", " " + Links.Trojan("A", 1) + " \n\n<html>\n\uFEFF" + Links.Vmess("B", 2));

        Assert.Equal(Links.Trojan("A", 1) + "\n" + Links.Vmess("B", 2), result.Content);
        Assert.Equal(1, result.DiscardedLineCount);
        Assert.True(RemoteConfigContentPolicy.IsProtectedConfigUri(Links.ProtectedVless("VIP", 3)));
        Assert.False(RemoteConfigContentPolicy.IsProtectedConfigUri(Links.Trojan("A", 1)));
        Assert.False(RemoteConfigContentPolicy.IsValid("ecfg6_en", "<html>error</html>"));
        Assert.True(RemoteConfigContentPolicy.IsValid("ecfg6_en", VpnEncrypt.Encrypt("x", "0123456789abcdef")));
    }

    [Fact]
    public void Sources_follow_the_region_and_health()
    {
        var secrets = new AppSecrets { Gitee1 = "https://g.test/", Cdn = "https://c.test/", Api = "https://a.test/" };
        var fetcher = new SmartConfigFetcher(secrets, Path.Combine(TestSetup.ConfigDir, "order-cache"), new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        var sources = fetcher.Sources;
        sources.Single(s => s.Id == "api").HealthScore = 95;

        Assert.Equal(["cdn"], ConfigSourceOrderPolicy.Eligible(sources, false, s => s.IsGitee).Where(s => s.Id != "api").Select(s => s.Id));
        Assert.Equal(["api", "gitee1", "cdn"], ConfigSourceOrderPolicy.Order(sources, true, s => s.IsGitee).Select(s => s.Id));
    }

    [Fact]
    public async Task Fetcher_falls_back_to_stale_cache_and_resets_a_fully_broken_circuit()
    {
        var ct = TestContext.Current.CancellationToken;
        var up = true;
        var handler = new StubHandler(_ => up
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("QUJD") }
            : new HttpResponseMessage(HttpStatusCode.InternalServerError));
        var clock = new ShiftedClock();
        var fetcher = new SmartConfigFetcher(new AppSecrets { Api = "https://a.test/" }, Path.Combine(TestSetup.ConfigDir, "stale-cache"), handler, null, clock);

        Assert.Equal("QUJD", await fetcher.FetchAsync("ecfg6_en", false, ct: ct));
        up = false;
        clock.Shift = TimeSpan.FromMinutes(20);
        Assert.Equal("QUJD", await fetcher.FetchAsync("ecfg6_en", false, ct: ct));
        Assert.Equal("", await fetcher.FetchAsync("ecfg6_en", false, forceRefresh: true, ct));
        Assert.Equal("", await fetcher.FetchAsync("ecfg6_en", false, forceRefresh: true, ct));
        var source = fetcher.Sources.Single();
        Assert.Equal(3, source.ConsecutiveFailures);
        Assert.True(source.IsCircuitBroken(Environment.TickCount64));

        up = true;
        Assert.Equal("QUJD", await fetcher.FetchAsync("ecfg6_en", false, forceRefresh: true, ct));
        Assert.Equal(0, fetcher.Sources.Single().ConsecutiveFailures);
    }

    private sealed class ShiftedClock : TimeProvider
    {
        public TimeSpan Shift { get; set; }
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Shift;
        public override long GetTimestamp() => base.GetTimestamp() + (long)(Shift.TotalSeconds * TimestampFrequency);
    }
}

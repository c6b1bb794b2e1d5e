using Obvora.Core.Stats;
using ServiceLib.Events;
using ServiceLib.Models.Dto;

namespace Obvora.Tests.Core;

public class TrafficHistoryTests
{
    [Fact]
    public void Statistics_events_add_up_in_today_and_are_saved()
    {
        var history = TrafficHistory.Instance;
        history.Start();
        // Every window a test opened started the history too, so each event may be counted more
        // than once; the rules are checked on the proportions.
        var before = history.Today();
        AppEvents.DispatcherStatisticsRequested.Publish(new ServerSpeedItem { ProxyUp = 100, ProxyDown = 2000 });
        var first = history.Today();
        AppEvents.DispatcherStatisticsRequested.Publish(new ServerSpeedItem { ProxyUp = -5, ProxyDown = 1000 });
        var second = history.Today();

        Assert.True(first.Up - before.Up >= 100);
        Assert.Equal(20 * (first.Up - before.Up), first.Down - before.Down);
        Assert.Equal((first.Up, 2 * (second.Down - first.Down)), (second.Up, first.Down - before.Down));
        Assert.Equal((0L, 1000L), history.LiveSpeed());
        history.Save();
        Assert.Contains("\"days\"", File.ReadAllText(Path.Combine(TestSetup.ConfigDir, "traffic-history.json")));
    }
}

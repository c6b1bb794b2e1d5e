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
        var before = history.Today();

        AppEvents.DispatcherStatisticsRequested.Publish(new ServerSpeedItem { ProxyUp = 100, ProxyDown = 2000 });
        AppEvents.DispatcherStatisticsRequested.Publish(new ServerSpeedItem { ProxyUp = -5, ProxyDown = 1000 });

        Assert.Equal((before.Up + 100, before.Down + 3000), history.Today());
        Assert.Equal((0L, 1000L), history.LiveSpeed());
        history.Save();
        Assert.Contains("\"days\"", File.ReadAllText(Path.Combine(TestSetup.ConfigDir, "traffic-history.json")));
    }
}

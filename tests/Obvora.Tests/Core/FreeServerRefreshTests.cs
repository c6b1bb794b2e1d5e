/*
 * Checks that SmartConfigFetcher falls back to its cached copy when its one source fails and the
 * refresh is not forced, and returns an empty string on forced refreshes while the source keeps
 * failing. It also checks that the failure count goes back to zero once the source answers again.
 * A flag read inside the stub handler switches it between success and a server error, and a
 * shifted TimeProvider moves the fetcher's clock forward.
 */
using System.Net;
using System.Text;
using Obvora.Core;
using Obvora.Core.Config;

namespace Obvora.Tests.Core;

public class FreeServerRefreshTests
{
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
        // Moving the clock twenty minutes ahead makes this call go to the source again; it fails,
        // and the cached text is still returned.
        clock.Shift = TimeSpan.FromMinutes(20);
        Assert.Equal("QUJD", await fetcher.FetchAsync("ecfg6_en", false, ct: ct));
        Assert.Equal("", await fetcher.FetchAsync("ecfg6_en", false, forceRefresh: true, ct));
        Assert.Equal("", await fetcher.FetchAsync("ecfg6_en", false, forceRefresh: true, ct));
        var source = fetcher.Sources.Single();
        // Three failures: the fallback call and the two forced calls each reached the failing
        // source.
        Assert.Equal(3, source.ConsecutiveFailures);
        Assert.True(source.IsCircuitBroken(Environment.TickCount64));

        up = true;
        // A success on a forced refresh is returned even while the circuit counts as broken, and
        // it clears the failure count.
        Assert.Equal("QUJD", await fetcher.FetchAsync("ecfg6_en", false, forceRefresh: true, ct));
        Assert.Equal(0, fetcher.Sources.Single().ConsecutiveFailures);
    }

    private sealed class ShiftedClock : TimeProvider
    {
        public TimeSpan Shift { get; set; }
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Shift;
        /// <summary>
        /// The shift is converted to timestamp ticks, so elapsed-time readings move together with
        /// the wall clock.
        /// </summary>
        public override long GetTimestamp() => base.GetTimestamp() + (long)(Shift.TotalSeconds * TimestampFrequency);
    }
}

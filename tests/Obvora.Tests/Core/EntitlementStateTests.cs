/*
 * Tests the stored entitlement grant, the premium node cache and the free-tier locking, with times
 * in milliseconds from EntitlementStore.Now(). The tests that keep state clear their store in
 * finally, so a failed assertion leaves nothing behind for other tests.
 */
using Obvora.Core.Entitlement;
using Obvora.Core.Policy;

namespace Obvora.Tests.Core;

public class EntitlementStateTests
{
    [Fact]
    public void Store_keeps_an_active_grant_until_it_ends_and_an_inactive_one_revokes_it()
    {
        var now = EntitlementStore.Now();
        try
        {
            // The grant ends in one hour (3,600,000 ms) while the second argument is a day ahead.
            // IsEntitled at exactly the end time is already false, so the end is exclusive.
            Assert.True(EntitlementStore.Store(new DefinitiveVerification(true, now, now + 3_600_000, ExternalEntitlementApi.Source), now + 86_400_000));
            Assert.True(EntitlementStore.IsEntitled());
            Assert.False(EntitlementStore.IsEntitled(now + 3_600_000));

            // An inactive verification removes the active grant, even though it is stored with 0.
            EntitlementStore.Store(new DefinitiveVerification(false, now, now, ExternalEntitlementApi.Source), 0);
            Assert.False(EntitlementStore.IsEntitled());
        }
        finally
        {
            EntitlementStore.Clear();
        }
    }

    [Fact]
    public void Premium_cache_holds_only_protected_links_within_the_lease()
    {
        var now = EntitlementStore.Now();
        var content = Links.ProtectedVless("VIP 1", 1) + "\n" + Links.ProtectedVless("VIP 2", 2);
        try
        {
            Assert.True(PremiumNodeCache.Store(content, now + 3_600_000));
            Assert.Equal(content, PremiumNodeCache.ReadValid()!.Content);
            // Reading at exactly the expiry gives null, as with the grant above.
            Assert.Null(PremiumNodeCache.ReadValid(now + 3_600_000));

            // A link that is not protected is refused. So is protected content with a 30-day
            // expiry, while one hour is accepted.
            Assert.False(PremiumNodeCache.Store(Links.Trojan("open", 3), now + 3_600_000));
            Assert.False(PremiumNodeCache.Store(content, now + 30L * 86_400_000));
        }
        finally
        {
            PremiumNodeCache.Clear();
        }
    }

    [Fact]
    public void Free_quota_locks_the_fastest_skipped_and_those_past_the_limit()
    {
        var measured = new List<(string, int)> { ("a", 300), ("b", 100), ("c", 0), ("d", 200), ("e", 400), ("f", -1) };

        // Ids c (0) and f (-1) count as unmeasured. The rest sort as b 100, d 200, a 300, e 400.
        // skipFastest 1 locks b, limit 2 leaves d and a free, and e falls beyond.
        var (fastest, beyond) = FreeQuota.Locked(measured, limit: 2, skipFastest: 1);

        Assert.Equal(["b"], fastest);
        Assert.Equal(["e"], beyond);
        // With both numbers at 0 nothing is locked. With 0 and 9 every measured id is locked, and
        // the check sorts them by latency so their order does not matter.
        Assert.Empty(FreeQuota.LockedIds(measured, 0, 0));
        Assert.Equal(["b", "d", "a", "e"], FreeQuota.LockedIds(measured, 0, 9).Order(Comparer<string>.Create((x, y) => measured.First(m => m.Item1 == x).Item2.CompareTo(measured.First(m => m.Item1 == y).Item2))));
    }
}

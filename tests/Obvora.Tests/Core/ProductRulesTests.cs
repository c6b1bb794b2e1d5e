/*
 * Unit tests for the rule layers added to a v2ray core config and for the policy helpers. They
 * cover secure-browsing block rules, per-app routing rules, promo selection and frequency limits,
 * weekly block counts and the desktop update plan. CoreConfig builds a fresh config for each case,
 * so one case's edits never reach another. Tests that change static state, such as the entitlement
 * store or the AppSplit mode and entries, put it back in finally blocks so later tests start with
 * no entitlement and splitting off.
 */
using Obvora.Core.Config;
using Obvora.Core.Entitlement;
using Obvora.Core.Promo;
using Obvora.Core.Routing;
using Obvora.Core.Security;
using Obvora.Core.Update;
using ServiceLib.Models.CoreConfigs;

namespace Obvora.Tests.Core;

public class ProductRulesTests
{
    /// <summary>
    /// A small config with socks, http and api inbounds, proxy, direct and block outbounds, and one
    /// private-IP direct rule; with a single rule it is easy to see whether anything was put in
    /// front of it.
    /// </summary>
    private static V2rayConfig CoreConfig() => new()
    {
        inbounds = [new() { tag = "socks" }, new() { tag = "http" }, new() { tag = "api" }],
        outbounds = [new() { tag = "proxy" }, new() { tag = "direct" }, new() { tag = "block" }],
        routing = new() { rules = [new() { outboundTag = "direct", ip = ["geoip:private"] }] },
    };

    [Fact]
    public void Secure_browsing_puts_its_block_rule_first_and_only_for_entitled_users()
    {
        // The comment line and the line with no known prefix are dropped, and the repeated domain
        // is kept once, which leaves two rules in first-seen order.
        var rules = SecureBrowsing.ParseRules("# list\ndomain:bad.test\nbad line\ndomain:bad.test\nfull:x.test\n");
        Assert.Equal(["domain:bad.test", "full:x.test"], rules);

        var config = CoreConfig();
        Assert.True(SecureBrowsing.PrependBlockRule(config, true, rules));
        Assert.Equal(("block", rules), (config.routing.rules[0].outboundTag, config.routing.rules[0].domain));
        var noBlock = CoreConfig();
        noBlock.outbounds.RemoveAll(o => o.tag == "block");
        // With no block outbound for the rule to point at, nothing is prepended and false is
        // returned.
        Assert.False(SecureBrowsing.PrependBlockRule(noBlock, true, rules));

        var free = CoreConfig();
        // Apply for a user without entitlement leaves only the original rule.
        SecureBrowsing.Apply(free);
        Assert.Single(free.routing.rules);

        var now = EntitlementStore.Now();
        try
        {
            // Stores a positive verification valid for one hour from now, so Apply treats this
            // user as a member; the finally block clears it for later tests.
            EntitlementStore.Store(new DefinitiveVerification(true, now, now + 3_600_000, ExternalEntitlementApi.Source), now + 86_400_000);
            var member = CoreConfig();
            SecureBrowsing.Apply(member);
            Assert.Equal(SecureBrowsing.SinkholeTag, member.routing.rules[0].outboundTag);
            // For a member, Apply adds the sinkhole outbound itself, with a redirect to a loopback
            // port.
            Assert.Contains(member.outbounds, o => o.tag == SecureBrowsing.SinkholeTag && o.settings!.redirect!.StartsWith("127.0.0.1:"));
        }
        finally
        {
            EntitlementStore.Clear();
        }
    }

    [Fact]
    public void Per_app_rules_bind_the_chosen_apps_before_every_other_rule()
    {
        // firefox is given a full path; curl has only a name.
        var entries = new List<AppSplitEntry> { new() { Name = "firefox", Path = "/usr/lib/firefox/firefox" }, new() { Name = "curl" } };

        var proxyOnly = CoreConfig();
        Assert.Equal(2, AppSplit.InsertRules(proxyOnly, AppSplit.ModeProxyOnly, entries, ""));
        // A path entry matches both the executable and its directory with a trailing slash, while
        // a name-only entry stays a bare name.
        Assert.Equal(["/usr/lib/firefox/firefox", "/usr/lib/firefox/", "curl"], proxyOnly.routing.rules[0].process);
        // Only the socks and http inbounds are bound; the api inbound is left out.
        Assert.Equal(["socks", "http"], proxyOnly.routing.rules[0].inboundTag);
        // Proxy-only mode adds two rules: the chosen apps go to proxy, then a catch-all sends all
        // other tcp and udp to direct. That is why InsertRules returns 2.
        Assert.Equal(("proxy", "direct", "tcp,udp"), (proxyOnly.routing.rules[0].outboundTag, proxyOnly.routing.rules[1].outboundTag, proxyOnly.routing.rules[1].network));

        var bypass = CoreConfig();
        // Bypass mode needs one rule, which sends the chosen apps direct.
        Assert.Equal(1, AppSplit.InsertRules(bypass, AppSplit.ModeBypass, entries, ""));
        Assert.Equal("direct", bypass.routing.rules[0].outboundTag);

        // ModeOff inserts no rules.
        Assert.Equal(0, AppSplit.InsertRules(CoreConfig(), AppSplit.ModeOff, entries, ""));
        // Backslashes become forward slashes, and with C:\Windows given as the second argument
        // only the file path is returned.
        Assert.Equal(["C:/Windows/notepad.exe"], AppSplit.Matchers([new() { Path = @"C:\Windows\notepad.exe" }], @"C:\Windows"));

        // Sets the static mode and entries to show that Apply ignores them for a user without
        // entitlement; the finally block restores both.
        AppSplit.Mode = AppSplit.ModeProxyOnly;
        AppSplit.Entries = entries;
        try
        {
            var free = CoreConfig();
            AppSplit.Apply(free);
            Assert.Single(free.routing.rules);
        }
        finally
        {
            AppSplit.Mode = AppSplit.ModeOff;
            AppSplit.Entries = [];
        }
    }

    [Fact]
    public void Promos_are_chosen_by_placement_weight_and_language_and_limited_in_frequency()
    {
        // A context for an English-language, linux user who is not entitled.
        var context = new PromoContext("en", "linux", false, 10000, DateTimeOffset.Now);
        List<PromoItem> items =
        [
            new() { Id = "low", Title = "Low", Url = "https://a.test", Weight = 1 },
            new() { Id = "high", TitleEnglish = "High", Action = "premium", Weight = 5 },
            new() { Id = "zh", Title = "中文", Url = "https://a.test", Languages = ["zh"] },
            new() { Id = "plain", Title = "Plain", Url = "http://a.test" },
            new() { Id = "feed", Title = "Feed", Url = "https://a.test", Placement = "feed" },
        ];

        // For the home placement, zh (other language), plain (http link) and feed (other
        // placement) drop out, and the rest are ordered by weight, 5 before 1.
        Assert.Equal(["high", "low"], PromoPolicy.Select(items, PromoPolicy.PlacementHome, context).Select(p => p.Id));
        // An entitled user gets no promos.
        Assert.Empty(PromoPolicy.Select(items, PromoPolicy.PlacementHome, context with { Entitled = true }));

        var promo = PromoPolicy.Select(items, PromoPolicy.PlacementHome, context)[0];
        var now = DateTimeOffset.Now;
        var today = now.ToString("yyyy-MM-dd");
        // No record and no last-shown time: the promo may show.
        Assert.True(PromoPolicy.FrequencyAllows(promo, null, 0, now));
        // A last-shown time 30 seconds ago blocks the promo even without a record for it.
        Assert.False(PromoPolicy.FrequencyAllows(promo, null, now.AddSeconds(-30).ToUnixTimeMilliseconds(), now));
        // Shown once today already blocks it, even three hours later.
        Assert.False(PromoPolicy.FrequencyAllows(promo, new PromoShown(today, 1, now.AddHours(-3).ToUnixTimeMilliseconds()), 0, now));
        // On an earlier day, 30 minutes since the last showing is too soon, but three hours is
        // enough.
        Assert.False(PromoPolicy.FrequencyAllows(promo, new PromoShown("2000-01-01", 1, now.AddMinutes(-30).ToUnixTimeMilliseconds()), 0, now));
        Assert.True(PromoPolicy.FrequencyAllows(promo, new PromoShown("2000-01-01", 1, now.AddHours(-3).ToUnixTimeMilliseconds()), 0, now));
    }

    [Fact]
    public void Block_stats_count_days_and_offer_each_finished_week_once()
    {
        var stats = new BlockStatsPolicy.Stats();
        // A Monday at ten, so the next six days fall in the same week.
        var monday = new DateTime(2026, 12, 7, 10, 0, 0);
        BlockStatsPolicy.Add(stats, monday, 3);
        BlockStatsPolicy.Add(stats, monday.AddDays(6), 2);
        // Adding zero leaves the totals unchanged.
        BlockStatsPolicy.Add(stats, monday.AddDays(6), 0);

        Assert.Equal(5, stats.Total);
        Assert.Equal(5, BlockStatsPolicy.LastSevenDays(stats, monday.AddDays(6)));
        // On its own Sunday the week is still running, so there is no report yet.
        Assert.Null(BlockStatsPolicy.PendingWeeklyReport(stats, monday.AddDays(6)));
        // On the next Monday the finished week is offered, keyed by its Monday's date, with its
        // five blocks.
        Assert.Equal(("2026-12-07", 5L), BlockStatsPolicy.PendingWeeklyReport(stats, monday.AddDays(7)));
        // Marking the week as reported stops it from being offered again.
        stats.ReportedWeek = "2026-12-07";
        Assert.Null(BlockStatsPolicy.PendingWeeklyReport(stats, monday.AddDays(8)));
    }

    [Fact]
    public void Update_plan_offers_a_newer_verified_asset_on_the_preferred_mirrors()
    {
        // RolloutPercent 0 with MinVersionCode 0 means an automatic check gets nothing while a
        // manual check still does.
        var release = new ConfigResponse.DesktopVersion
        {
            VersionName = "1.1.0", VersionCode = 10100, RolloutPercent = 0, MinVersionCode = 0,
            Mirrors = [new() { Base = "https://cn.test/", Cn = true }, new() { Base = "https://abroad.test", Abroad = true }],
            Files = new() { ["linux-x64"] = "Obvora-1.1.0-linux-x64.zip" },
            Sha256 = new() { ["linux-x64"] = "ABC" },
            NotesEnglish = "Fixes",
        };

        Assert.Null(DesktopUpdatePolicy.Plan(release, 10000, "install", "linux-x64", false, false, manual: false));
        var plan = DesktopUpdatePolicy.Plan(release, 10000, "install", "linux-x64", false, false, manual: true)!;
        // The abroad mirror comes first with these flags, and the slash missing from its base is
        // added before the file name.
        Assert.Equal(["https://abroad.test/Obvora-1.1.0-linux-x64.zip", "https://cn.test/Obvora-1.1.0-linux-x64.zip"], plan.Urls);
        // The hash is lowered to lowercase and the English notes are used.
        Assert.Equal(("abc", "Fixes", false), (plan.Sha256, plan.Notes, plan.Forced));

        release.MinVersionCode = 10000;
        // With the minimum raised to the installed 10000 and the first flag now true, even an
        // automatic check gets a plan, and it is forced.
        Assert.True(DesktopUpdatePolicy.Plan(release, 10000, "install", "linux-x64", true, false, manual: false)!.Forced);
        // The same version is already installed, so there is nothing to offer.
        Assert.Null(DesktopUpdatePolicy.Plan(release, 10100, "install", "linux-x64", false, false, manual: true));
        // The release has no file for win-x64, so there is no plan.
        Assert.Null(DesktopUpdatePolicy.Plan(release, 10000, "install", "win-x64", false, false, manual: true));
    }
}

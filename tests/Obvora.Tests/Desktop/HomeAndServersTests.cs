/*
 * Headless Avalonia tests that open the main window and drive the Home and Servers pages against
 * the backend fixture and a running core. They cover the free-server refresh, choosing servers
 * while member-only ones are refused, importing pasted links, connecting behind the connect promo,
 * speed test, TUN, traffic figures, an entitlement that lapses, page navigation, promo click
 * counts, self-update and backend notices. Shared singletons such as the AppManager config,
 * CoreStore keys, EntitlementStore and CoreManager persist from test to test. So each test resets
 * the store keys it depends on and clears entitlement and the core in finally blocks.
 * RefreshFreeAsync waits on the stored refresh time.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Notices;
using Obvora.Core.Policy;
using Obvora.Core.Promo;
using Obvora.Core.Security;
using Obvora.Core.Stats;
using Obvora.Core.Storage;
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.Views;

namespace Obvora.Tests.Desktop;

/// <summary>The Home and Servers pages as the window joins them, against the stand-in backend and its remote v2ray.</summary>
public class HomeAndServersTests(StandInBackend backend)
{
    [AvaloniaFact]
    public async Task Free_servers_are_refreshed_at_launch_and_with_Refresh()
    {
        // Removes the free group's rows so that the launch has to fetch them again.
        foreach (var old in await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId) ?? [])
        {
            await SQLiteHelper.Instance.DeleteAsync(old);
        }

        var window = await Ui.OpenAsync();
        // The launch refresh brings the four free servers the backend serves.
        Assert.Equal(string.Format(SR.ServerCount, 4), window.Home.FreeServersText);
        await RefreshFreeAsync(window, () => Ui.Click(Ui.Find<Button>(window, "btnRefreshFree")));
        // A manual refresh keeps four rows rather than adding copies.
        Assert.Equal(4, (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Servers_page_selects_a_server_keeps_it_across_a_refresh_and_refuses_a_member_only_one()
    {
        var config = AppManager.Instance.Config;
        // Opens on page 1, the Servers page.
        var window = await Ui.OpenAsync(1);
        // Shows the free group in the server list.
        Ui.Find<ComboBox>(window, "cmbGroups").SelectedItem = window.Main.ProfilesViewModel.SubItems.First(s => s.Id == ProfileAccessPolicy.FreeSubId);
        // Fresh rows have no measured delay, so the free quota locks none of them.
        await RefreshFreeAsync(window, () => Ui.Click(Ui.Find<Button>(window, "btnRefreshGroup")));
        // Adds a protected VLESS row to the free group.
        await ConfigHandler.AddBatchServers(config, Links.ProtectedVless("VIP", 18622), ProfileAccessPolicy.FreeSubId, false);
        var list = Ui.Find<ListBox>(window, "lstServers");

        var trojan = list.Items.Cast<ProfileItemModel>().First(p => p.Remarks == "Local Trojan");
        list.SelectedItem = trojan;
        // Choosing a row makes it the config's default; five rows are the four free ones plus the
        // VIP one.
        await Ui.Until(() => config.IndexId == trojan.IndexId && list.ItemCount == 5);

        var vip = list.Items.Cast<ProfileItemModel>().First(p => ProfileAccessPolicy.IsProtected(p));
        list.SelectedItem = vip;
        // Choosing the protected row shows the premium notice and keeps the earlier default.
        await Ui.Until(() => Ui.Notices(window).Contains(SR.PremiumRequired));
        Assert.Equal(trojan.IndexId, config.IndexId);
        // Removes the VIP row so that the next refresh deals with free rows only.
        await SQLiteHelper.Instance.DeleteAsync((await AppManager.Instance.GetProfileItem(vip.IndexId))!);

        await RefreshFreeAsync(window, () => Ui.Click(Ui.Find<Button>(window, "btnRefreshGroup")));
        // After the refresh replaces the rows, the same server is still the default and the only
        // active row.
        var active = list.Items.Cast<ProfileItemModel>().Single(p => p.IsActive);
        Assert.Equal("Local Trojan", active.Remarks);
        Assert.Equal(active.IndexId, config.IndexId);
        await Ui.Until(() => window.Home.CurrentServerText.Contains("Local Trojan"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Pasted_links_go_to_a_group_the_refresh_keeps_and_bad_input_is_explained()
    {
        var window = await Ui.OpenAsync(1);
        // The dialog hands its text to the window's import method.
        var dialog = new AddNodeWindow(window.AddNodeLinksAsync);
        dialog.Show(window);
        var box = Ui.Find<TextBox>(dialog, "nodeLinks");
        var add = Ui.Find<Button>(dialog, "addNodeLinks");

        // An empty box gives the notice that a link is needed.
        Ui.Click(add);
        await Ui.Until(() => dialog.GetVisualDescendantsText().Contains(SR.NodeLinkRequired));
        box.Text = Links.Trojan("Mine", 18623) + "\nnot a link";
        Ui.Click(add);
        await Ui.Until(() => dialog.GetVisualDescendantsText().Contains(string.Format(SR.InvalidNodeLinkLine, 2)));

        box.Text = Links.Trojan("Mine A", 18623) + "\n" + Links.Vmess("Mine B", 18621);
        Ui.Click(add);
        await Ui.Until(() => Ui.Notices(window).Contains(string.Format(SR.NodeLinksImported, 2)));
        // Forces a free refresh to show that the imported rows survive it.
        await RefreshFreeAsync(window, () => _ = window.Home.RefreshFreeServersAsync(true));
        // Imported links sit in a group the app does not manage, so the free refresh leaves them
        // alone.
        Assert.False(ProfileAccessPolicy.IsManagedSubscription(window.Main.ProfilesViewModel.SelectedSub!.Id));
        var shown = Ui.Find<ListBox>(window, "lstServers").Items.Cast<ProfileItemModel>().Select(p => p.Remarks).ToList();
        Assert.Contains("Mine A", shown);
        Assert.Contains("Mine B", shown);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connect_waits_behind_the_connect_promo_then_test_TUN_and_disconnect_run_through_the_core()
    {
        // The launch promo counts as shown today, so the connect promo is the one this user meets.
        PromoService.Instance.RecordInterstitialShown("launch-card");
        var window = await Ui.OpenAsync();
        await PromoService.Instance.FirstRefresh;
        await Ui.Settle();
        // Clears the last-shown time so that no recent showing holds the connect promo back.
        CoreStore.Instance.Set("promo_interstitial_last_ms", null);
        // Installed 8 days ago: the backend's policy then holds the user 5 seconds, longer than the promo's own 3.
        CoreStore.Instance.Set("first_run_ms", DateTimeOffset.UtcNow.AddDays(-8).ToUnixTimeMilliseconds());
        // Fetches the policy again so the earlier install time takes effect.
        await FreeUserPolicyService.Instance.RefreshAsync(force: true);
        var config = AppManager.Instance.Config;
        // Uses the program's default ping test URL.
        config.SpeedTestItem.SpeedPingTestUrl = Global.SpeedPingTestUrl;
        StatusBarViewModel.Instance.SelectedRouting = StatusBarViewModel.Instance.RoutingItems.First(r => r.Id == "bypass-lan");
        var home = window.Home;
        await SelectAsync(window);

        // Not awaited yet: the connect waits until the promo is closed.
        var connecting = window.ConnectAsync();
        var close = Ui.Find<Button>(window, b => b.Classes.Contains("promoClose"));
        // The close button starts disabled and shows the seconds left of the policy's 5-second
        // hold.
        Assert.Equal(("5", false), (close.Content, close.IsEnabled));
        await Ui.Until(() => close.IsEnabled, 10);
        // Until the promo is closed, the connect has not finished.
        Assert.False(connecting.IsCompleted || home.IsConnected);
        Ui.Click(close);
        await connecting;
        Assert.True(home.IsConnected);
        Assert.True(CoreManager.Instance.IsRunning);
        Assert.Equal(SR.DisconnectHint, Ui.Find<Button>(window, "btnConnect").Content);

        Ui.Click(Ui.Find<Button>(window, "btnSpeedTest"));
        // Waits for a delay figure such as 123 ms; if it never comes, the detail text, status and
        // running profile are printed.
        await Ui.Until(() => System.Text.RegularExpressions.Regex.IsMatch(home.ServerDetailText, @"^\d+ ms$"), state: () =>
            $"{home.ServerDetailText} | {StatusBarViewModel.Instance.RunningInfoDisplay} | {CoreManager.Instance.RunningProfile?.GetSummary()}");

        Ui.Find<ToggleSwitch>(window, "togTun").IsChecked = true;
        // Turning TUN on restarts the core with TUN, and the connection text ends with TUN.
        await Ui.Until(() => StatusBarViewModel.Instance.EnableTun && SysProxyHandler.TunActive && CoreManager.Instance.IsRunning && home.ConnectionText.EndsWith("TUN"));

        // Calling connect again disconnects, which also turns off TUN and the system proxy.
        await window.ConnectAsync();
        Assert.False(home.IsConnected);
        Assert.False(StatusBarViewModel.Instance.EnableTun);
        Assert.Null(SysProxyHandler.SystemProxy);
        // Stops the core so the next test starts without one.
        await CoreManager.Instance.CoreStop();
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_members_traffic_card_and_usage_window_show_what_went_through_the_proxy()
    {
        var window = await Ui.OpenAsync();
        var home = window.Home;
        AppManager.Instance.Config.SpeedTestItem.SpeedPingTestUrl = Global.SpeedPingTestUrl;
        // Makes this user a member; the finally block clears that and stops the core.
        Ui.Entitle();
        try
        {
            await SelectAsync(window);
            await window.ConnectAsync();
            var before = TrafficHistory.Instance.Today().Down;
            Ui.Click(Ui.Find<Button>(window, "btnSpeedTest"));
            // The speed test sends bytes through the proxy, so today's download count grows.
            await Ui.Until(() => TrafficHistory.Instance.Today().Down > before);
            // Today's upload plus download, formatted the way Home shows it.
            string Usage() => Utils.HumanFy(TrafficHistory.Instance.Today().Down + TrafficHistory.Instance.Today().Up);
            // The Home usage line starts with today's usage, with the trailing total part trimmed
            // off, and the speed line starts with a download arrow.
            await Ui.Until(() => home.SpeedDirectText.StartsWith(string.Format(SR.TodayAndTotal, Usage(), "").TrimEnd()) && home.SpeedText.StartsWith("↓"));

            Assert.Equal(SR.TrafficAnalysis, Ui.Find<Button>(window, "btnTraffic").Content);
            // The button opens it over the desktop lifetime's window, which a headless test has not.
            var usage = new TrafficWindow();
            usage.Show(window);
            await Ui.Until(() => usage.GetVisualDescendantsText().Contains(Usage()));
            usage.Close();
            // A second connect call disconnects.
            await window.ConnectAsync();
        }
        finally
        {
            EntitlementStore.Clear();
            await CoreManager.Instance.CoreStop();
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_lapsed_entitlement_moves_the_core_from_a_member_only_server_to_a_free_one()
    {
        var window = await Ui.OpenAsync();
        window.Main.ProfilesViewModel.SelectedSub = await AppManager.Instance.GetSubItem(ProfileAccessPolicy.FreeSubId);
        // Fresh rows have no measured delay, so the free quota, recomputed as the entitlement ends, locks none of them.
        await RefreshFreeAsync(window, () => _ = window.Home.RefreshFreeServersAsync(true));
        await ConfigHandler.AddBatchServers(AppManager.Instance.Config, Links.ProtectedVless("VIP", 18622), ProfileAccessPolicy.FreeSubId, false);
        var vip = (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!.Single(ProfileAccessPolicy.IsProtected);
        // The entitlement is valid for only six seconds, so it lapses during the test.
        Ui.Entitle(validMillis: 6_000);
        try
        {
            Assert.True(await window.Main.ProfilesViewModel.SetDefaultServer(vip.IndexId));
            await window.ConnectAsync();
            // At first the core runs the member-only server.
            Assert.True(CoreManager.Instance.IsRunningFor(vip.IndexId));

            // Waits up to 30 seconds for the lapse to move the core to a server that is not
            // member-only while Home stays connected.
            await Ui.Until(() => CoreManager.Instance.RunningProfile is { } running && !ProfileAccessPolicy.IsMemberOnly(running) && window.Home.IsConnected, 30);
            Assert.False(EntitlementStore.IsEntitled());
        }
        finally
        {
            EntitlementStore.Clear();
            await CoreManager.Instance.CoreStop();
            // Removes the VIP row so later tests see only the free servers.
            await SQLiteHelper.Instance.DeleteAsync(vip);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Page_requests_open_their_pages_and_the_member_and_weekly_report_cards_follow_entitlement()
    {
        var window = await Ui.OpenAsync();
        var tabs = window.FindControl<TabControl>("tabPages")!;
        var memberCard = window.GetVisualDescendantsOfType<MemberCard>().Single();
        var report = window.GetVisualDescendantsOfType<BlockReportCard>().Single();
        // A free user sees neither the member card nor the weekly report.
        Assert.False(memberCard.IsVisible || report.IsVisible);

        // Home's page requests switch to Servers (index 1) and Premium (index 2).
        window.Home.ShowServersRequested.Publish();
        await Ui.Until(() => tabs.SelectedIndex == 1);
        window.Home.OpenPremiumRequested.Publish();
        await Ui.Until(() => tabs.SelectedIndex == 2);
        // Home shown again: one click of its buttons is one request.
        var requests = 0;
        // Counts promo-card premium requests together with server requests; for a free user the
        // traffic button asks for Premium, and change-server asks for Servers.
        void Count(string source) => requests++;
        PromoCards.PremiumRequested += Count;
        using (window.Home.ShowServersRequested.Listen(_ => requests++))
        {
            tabs.SelectedIndex = 0;
            await Ui.Settle();
            Ui.Click(Ui.Find<Button>(window, "btnTraffic"));
            await Ui.Until(() => tabs.SelectedIndex == 2);
            tabs.SelectedIndex = 0;
            await Ui.Settle();
            Ui.Click(Ui.Find<Button>(window, "btnChangeServer"));
        }
        PromoCards.PremiumRequested -= Count;
        // Two clicks give two requests, so neither button sends its request twice.
        Assert.Equal(2, requests);
        await Ui.Until(() => tabs.SelectedIndex == 1);

        // Threats blocked in a week that has ended make a report for a member.
        BlockStatsPolicy.Add(BlockStats.Current, DateTime.Now.AddDays(-7), 5);
        try
        {
            Ui.Entitle();
            tabs.SelectedIndex = 0;
            await Ui.Until(() => memberCard.IsVisible && memberCard.GetVisualDescendantsText().Contains(SR.MemberCardTitle) && report.IsVisible);
            // The report shows the week's five blocks and the running total.
            Assert.Contains(string.Format(SR.WeeklyReportText, 5, BlockStats.Current.Total), report.GetVisualDescendantsText());
            Ui.Click(Ui.Find<Button>(report, b => Equals(b.Content, SR.GotIt)));
            await Ui.Until(() => !report.IsVisible);
            // A flush of new hits leaves alone the stats a reader is going through.
            var read = BlockStats.Current;
            var total = read.Total;
            BlockStats.RecordHit();
            BlockStats.Flush();
            // The old Stats object keeps its total, while Current becomes a new object that
            // includes the hit.
            Assert.Equal((total, total + 1), (read.Total, BlockStats.Current.Total));
            // Manage on the member card goes to Premium.
            Ui.Click(Ui.Find<Button>(memberCard, b => Equals(b.Content, SR.MemberCardManage)));
            await Ui.Until(() => tabs.SelectedIndex == 2);
        }
        finally
        {
            EntitlementStore.Clear();
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_home_promo_card_opens_Premium_and_the_click_and_the_opening_are_counted()
    {
        var window = await Ui.OpenAsync();
        var tabs = window.FindControl<TabControl>("tabPages")!;
        // Waits for the home promo card to load.
        await Ui.Until(() => window.GetVisualDescendantsOfType<Button>().Any(b => Equals(b.Content, "Learn more")));

        Ui.Click(Ui.Find<Button>(window, b => Equals(b.Content, "Learn more")));
        await Ui.Until(() => tabs.SelectedIndex == 2);
        // Sends the counted events, then waits for the backend to log both the click on the home
        // premium promo and the Premium opening it led to.
        await PromoStats.Instance.FlushAsync();
        await Ui.Until(() => backend.Output.Any(l => l.StartsWith("promo stats:")
            && l.Contains("\"event\":\"click\",\"key\":\"home:premium-home\"") && l.Contains("\"event\":\"premium_open\",\"key\":\"promo\"")));

        // The connect promo's own button opens Premium and closes the promo.
        var shown = CoreStore.Instance.Get("promo_interstitial_shown");
        CoreStore.Instance.Set("promo_interstitial_shown", null);
        CoreStore.Instance.Set("promo_interstitial_last_ms", null);
        tabs.SelectedIndex = 0;
        var sheet = window.GetVisualDescendantsOfType<PromoInterstitial>().Single();
        // Not awaited yet: the task finishes when the sheet closes.
        var closed = sheet.ShowAndWaitAsync(PromoPolicy.TriggerConnect);
        Ui.Click(Ui.Find<Button>(sheet, b => Equals(b.Content, "See plans")));
        await Ui.Until(() => closed.IsCompleted && !sheet.IsVisible && tabs.SelectedIndex == 2);
        CoreStore.Instance.Set("promo_interstitial_shown", shown);
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_update_is_offered_and_Restart_to_update_hands_the_archive_to_the_upgrade_tool_and_exits()
    {
        // The upgrade tool writes this file when it unpacks, so deleting it first makes its
        // presence proof of this run.
        var unpacked = Path.Combine(AppContext.BaseDirectory, "UPDATE.txt");
        File.Delete(unpacked);
        var exitRequested = false;
        // Records that the app asked to exit.
        using var listening = AppEvents.AppExitRequested.Listen(_ => exitRequested = true);
        var window = await Ui.OpenAsync();

        // Waits for the update check to offer 1.1.0.
        await Ui.Until(() => window.Home.HasUpdate && window.Home.UpdateText == string.Format(SR.UpdateReady, "1.1.0"));
        Ui.Click(Ui.Find<Button>(window, "btnUpdate"));
        // The tool waits up to 30 seconds for a running program of this name to end before it unpacks.
        await Ui.Until(() => exitRequested && File.Exists(unpacked), 40);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_backend_notice_is_shown_in_the_window()
    {
        var window = await Ui.OpenAsync();
        // Clears the record of shown notices so the backend's notice counts as new again.
        CoreStore.Instance.Set("desktop_notices_shown", null);

        await DesktopNoticeService.Instance.RefreshAsync();
        await Ui.Until(() => Ui.Notices(window).Contains("Local backend: This program talks to the local stand-in backend."));
        window.Close();
    }

    /// <summary>Selects the first free server this user may use (the free quota locks some as they are measured).</summary>
    private static async Task SelectAsync(MainWindow window)
    {
        // Takes the first free server the access hooks allow.
        var server = (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!.First(ProfileAccessHooks.IsAllowed);
        Assert.True(await window.Main.ProfilesViewModel.SetDefaultServer(server.IndexId));
    }

    private static async Task RefreshFreeAsync(MainWindow window, Action refresh)
    {
        // The stored time of the last finished free refresh, compared below.
        var last = CoreStore.Instance.GetLong("free_nodes_last_refresh_ms");
        // A short pause so that a refresh finishing after it stores a larger millisecond time than
        // last.
        await Task.Delay(20);
        refresh();
        // Done once the stored time has moved on and Home is no longer refreshing.
        await Ui.Until(() => CoreStore.Instance.GetLong("free_nodes_last_refresh_ms") > last && !window.Home.IsRefreshing);
        await Ui.Settle();
    }
}

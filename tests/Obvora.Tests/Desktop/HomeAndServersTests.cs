using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Promo;
using Obvora.Core.Storage;
using ServiceLib;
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
    private static async Task<MainWindow> OpenAsync()
    {
        var window = Ui.OpenMainWindow();
        await Ui.Until(() => window.Home.FreeServersText.Length > 0 && window.Home.FreeServersText != SR.Refreshing);
        await Ui.Settle();
        return window;
    }

    [AvaloniaFact]
    public async Task Free_servers_are_refreshed_at_launch_and_with_Refresh()
    {
        foreach (var old in await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId) ?? [])
        {
            await SQLiteHelper.Instance.DeleteAsync(old);
        }

        var window = await OpenAsync();
        Assert.Equal(string.Format(SR.ServerCount, 4), window.Home.FreeServersText);
        var launched = CoreStore.Instance.GetLong("free_nodes_last_refresh_ms");
        await Task.Delay(20);
        Ui.Click(Ui.Find<Button>(window, "btnRefreshFree"));

        await Ui.Until(() => CoreStore.Instance.GetLong("free_nodes_last_refresh_ms") > launched && !window.Home.IsRefreshing);
        Assert.Equal(4, (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!.Count);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Servers_page_selects_a_server_keeps_it_across_a_refresh_and_refuses_a_member_only_one()
    {
        var window = await OpenAsync();
        var config = AppManager.Instance.Config;
        await ConfigHandler.AddBatchServers(config, Links.ProtectedVless("VIP", 18622), ProfileAccessPolicy.FreeSubId, false);
        window.FindControl<TabControl>("tabPages")!.SelectedIndex = 1;
        await Ui.Settle();
        Ui.Find<ComboBox>(window, "cmbGroups").SelectedItem = window.Main.ProfilesViewModel.SubItems.First(s => s.Id == ProfileAccessPolicy.FreeSubId);
        var list = await ServerListAsync(window, 5);

        var trojan = list.Items.Cast<ProfileItemModel>().First(p => p.Remarks == "Local Trojan");
        list.SelectedItem = trojan;
        await Ui.Until(() => config.IndexId == trojan.IndexId);

        var vip = list.Items.Cast<ProfileItemModel>().First(p => ProfileAccessPolicy.IsProtected(p));
        list.SelectedItem = vip;
        await Ui.Until(() => Notices(window).Contains(SR.PremiumRequired));
        Assert.Equal(trojan.IndexId, config.IndexId);
        await SQLiteHelper.Instance.DeleteAsync((await AppManager.Instance.GetProfileItem(vip.IndexId))!);

        await RefreshFreeAsync(window, () => Ui.Click(Ui.Find<Button>(window, "btnRefreshGroup")));
        var active = list.Items.Cast<ProfileItemModel>().Single(p => p.IsActive);
        Assert.Equal("Local Trojan", active.Remarks);
        Assert.Equal(active.IndexId, config.IndexId);
        await Ui.Until(() => window.Home.CurrentServerText.Contains("Local Trojan"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Pasted_links_go_to_a_group_the_refresh_keeps_and_bad_input_is_explained()
    {
        var window = await OpenAsync();
        window.FindControl<TabControl>("tabPages")!.SelectedIndex = 1;
        var dialog = new AddNodeWindow(window.AddNodeLinksAsync);
        dialog.Show(window);
        var box = Ui.Find<TextBox>(dialog, "nodeLinks");
        var add = Ui.Find<Button>(dialog, "addNodeLinks");

        Ui.Click(add);
        await Ui.Until(() => dialog.GetVisualDescendantsText().Contains(SR.NodeLinkRequired));
        box.Text = Links.Trojan("Mine", 18623) + "\nnot a link";
        Ui.Click(add);
        await Ui.Until(() => dialog.GetVisualDescendantsText().Contains(string.Format(SR.InvalidNodeLinkLine, 2)));

        box.Text = Links.Trojan("Mine A", 18623) + "\n" + Links.Vmess("Mine B", 18621);
        Ui.Click(add);
        await Ui.Until(() => Notices(window).Contains(string.Format(SR.NodeLinksImported, 2)));
        await RefreshFreeAsync(window, () => _ = window.Home.RefreshFreeServersAsync(true));
        Assert.False(ProfileAccessPolicy.IsManagedSubscription(window.Main.ProfilesViewModel.SelectedSub!.Id));
        var shown = Ui.Find<ListBox>(window, "lstServers").Items.Cast<ProfileItemModel>().Select(p => p.Remarks).ToList();
        Assert.Contains("Mine A", shown);
        Assert.Contains("Mine B", shown);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Connect_test_TUN_and_disconnect_run_through_the_core()
    {
        var window = await OpenAsync();
        var config = AppManager.Instance.Config;
        config.SpeedTestItem.SpeedPingTestUrl = Global.SpeedPingTestUrl;
        StatusBarViewModel.Instance.SelectedRouting = StatusBarViewModel.Instance.RoutingItems.First(r => r.Id == "bypass-lan");
        var home = window.Home;
        var local = (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!.First(p => p.Remarks == "Local VMess");
        Assert.True(await window.Main.ProfilesViewModel.SetDefaultServer(local.IndexId));

        var connecting = window.ConnectAsync();
        await Ui.Until(() => connecting.IsCompleted || CloseInterstitialIfClosable(window), 30);
        await connecting;
        Assert.True(home.IsConnected);
        Assert.True(CoreManager.Instance.IsRunning);
        Assert.Equal(SR.DisconnectHint, Ui.Find<Button>(window, "btnConnect").Content);

        Ui.Click(Ui.Find<Button>(window, "btnSpeedTest"));
        await Ui.Until(() => System.Text.RegularExpressions.Regex.IsMatch(home.ServerDetailText, @"^\d+ ms$"), state: () =>
            $"{home.ServerDetailText} | {StatusBarViewModel.Instance.RunningInfoDisplay} | {CoreManager.Instance.RunningProfile?.GetSummary()} | {config.SpeedTestItem.SpeedPingTestUrl} | {config.RoutingBasicItem.RoutingIndexId}");

        Ui.Find<ToggleSwitch>(window, "togTun").IsChecked = true;
        await Ui.Until(() => StatusBarViewModel.Instance.EnableTun && SysProxyHandler.TunActive && CoreManager.Instance.IsRunning && home.ConnectionText.EndsWith("TUN"));

        await window.ConnectAsync();
        Assert.False(home.IsConnected);
        Assert.False(StatusBarViewModel.Instance.EnableTun);
        Assert.Null(SysProxyHandler.SystemProxy);
        await CoreManager.Instance.CoreStop();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Page_requests_open_their_pages_and_the_member_card_follows_entitlement()
    {
        var window = await OpenAsync();
        var tabs = window.FindControl<TabControl>("tabPages")!;
        var memberCard = window.GetVisualDescendantsOfType<MemberCard>().Single();
        Assert.False(memberCard.IsVisible);

        window.Home.ShowServersRequested.Publish();
        await Ui.Until(() => tabs.SelectedIndex == 1);
        window.Home.OpenPremiumRequested.Publish();
        await Ui.Until(() => tabs.SelectedIndex == 2);

        var now = EntitlementStore.Now();
        try
        {
            EntitlementStore.Store(new DefinitiveVerification(true, now, now + 3_600_000, ExternalEntitlementApi.Source), now + 86_400_000);
            tabs.SelectedIndex = 0;
            await Ui.Until(() => memberCard.IsVisible && memberCard.GetVisualDescendantsText().Contains(SR.MemberCardTitle));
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
        var window = await OpenAsync();
        var tabs = window.FindControl<TabControl>("tabPages")!;
        await Ui.Until(() => window.GetVisualDescendantsOfType<Button>().Any(b => Equals(b.Content, "Learn more")));

        Ui.Click(Ui.Find<Button>(window, b => Equals(b.Content, "Learn more")));
        await Ui.Until(() => tabs.SelectedIndex == 2);
        await PromoStats.Instance.FlushAsync();
        await Ui.Until(() => backend.Output.Any(l => l.StartsWith("promo stats:")
            && l.Contains("\"event\":\"click\",\"key\":\"home:premium-home\"") && l.Contains("\"event\":\"premium_open\",\"key\":\"promo\"")));
        window.Close();
    }

    private static async Task RefreshFreeAsync(MainWindow window, Action refresh)
    {
        var last = CoreStore.Instance.GetLong("free_nodes_last_refresh_ms");
        await Task.Delay(20);
        refresh();
        await Ui.Until(() => CoreStore.Instance.GetLong("free_nodes_last_refresh_ms") > last && !window.Home.IsRefreshing);
        await Ui.Settle();
    }

    private static async Task<ListBox> ServerListAsync(MainWindow window, int atLeast)
    {
        await Ui.Until(() => window.GetVisualDescendantsOfType<ListBox>().Any(l => l.Name == "lstServers" && l.ItemCount >= atLeast));
        return Ui.Find<ListBox>(window, "lstServers");
    }

    private static string Notices(MainWindow window) => Ui.Find<StackPanel>(window, "pnlNotices").GetVisualDescendantsText();

    private static bool CloseInterstitialIfClosable(MainWindow window)
    {
        var close = window.GetVisualDescendantsOfType<Button>().FirstOrDefault(b => b.Classes.Contains("promoClose") && b.IsEnabled);
        if (close is not null)
        {
            Ui.Click(close);
        }
        return false;
    }
}

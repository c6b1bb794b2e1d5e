/*
 * Headless tests of the Premium and Settings pages and the account window, run against the backend
 * fixture. They cover ordering and its rate limit, a refused redeem code, and binding, changing
 * and signing out an email account. They also cover settings rows for proxy, TUN, autostart,
 * routing, refresh frequency, theme, language and the log view, plus the advanced buttons.
 * Member-only features such as per-app proxy, secure browsing and auto-switch are checked through
 * the config.json the core is given. Shared static state, such as entitlement, AppSplit settings
 * and auto-switch, is put back in finally blocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Obvora.Core;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Routing;
using ReactiveUI.Primitives.Signals;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.ViewModels;
using v2rayN.Desktop.Views;

namespace Obvora.Tests.Desktop;

/// <summary>The Premium and Settings pages as the window joins them, against the stand-in backend.</summary>
public class PremiumAndSettingsTests(StandInBackend backend)
{
    [AvaloniaFact]
    public async Task Plans_pay_poll_and_a_burst_of_orders_is_rate_limited()
    {
        // Page 2 is Premium; the test waits until the catalog's three plans and two payment
        // channels load.
        var window = await Ui.OpenAsync(2);
        var premium = window.Premium;
        await Ui.Until(() => premium.CatalogAvailable && premium.Plans.Count == 3 && premium.Channels.Count == 2);
        // The yearly plan is selected by default.
        Assert.Equal("sub_yearly", premium.SelectedPlan!.ProductId);

        await premium.PaySelectedCmd.Execute();
        var log = string.Concat(Directory.GetFiles(Path.Combine(TestSetup.ConfigDir, "guiLogs")).Select(File.ReadAllText));
        // The GUI log records the payment URL that was opened: a pay path with an order number
        // made of SR, eight digits and ten characters from A to Z and 2 to 9.
        Assert.Matches(@"Start https://127\.0\.0\.1:18611/pay/SR\d{8}[A-Z2-9]{10}", log);
        // The backend cannot give a signed verification, so the order ends with the failed message
        // for that error.
        await Ui.Until(() => premium.OrderText == string.Format(SR.OrderFailed, SR.ErrorText("signed_verification_unavailable")));

        await premium.PaySelectedCmd.Execute();
        await premium.PaySelectedCmd.Execute();
        // Two more orders in a row hit the rate limit; the message is compared on its first ten
        // characters only.
        Assert.StartsWith(string.Format(SR.OrderRateLimited, 1)[..10], premium.OrderText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Redeem_is_refused_and_the_status_and_codes_stay_unentitled()
    {
        var window = await Ui.OpenAsync(2);
        var premium = window.Premium;

        // A well-formed code that the backend refuses.
        premium.RedeemCode = "ABCD-EFGH-2345-6789";
        await premium.RedeemCmd.Execute();
        await Ui.Until(() => Ui.Notices(window).Contains(SR.ErrorText("invalid_code")));

        await premium.RefreshCmd.Execute();
        // After a refresh the user is still not a member and has no codes.
        Assert.Equal(SR.NotMember, premium.StatusText);
        await premium.LoadCodesCmd.Execute();
        await Ui.Until(() => premium.CodesEmpty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_account_window_lists_orders_after_binding_changes_the_email_and_signs_out()
    {
        var window = await Ui.OpenAsync(2);
        // An order made on this computer (or refused as one too many, when an earlier one exists).
        await window.Premium.PaySelectedCmd.Execute();
        var account = new ExternalAccountWindow();
        account.Show(window);
        // Bind opens the email form.
        Ui.Click(ButtonWith(account, SR.AccountBind));
        Ui.Find<TextBox>(account, t => t.PlaceholderText == SR.AccountEmail).Text = "window@mail.test";
        Ui.Click(ButtonWith(account, SR.AccountSend));
        // Waits for the backend to log a mail to that address; if it never comes, the window's
        // text is printed.
        await Ui.Until(() => backend.Output.Any(l => l.StartsWith("mail to window@mail.test")), state: () => account.GetVisualDescendantsText());
        // Reads the one-time code the backend made for that address.
        Ui.Find<TextBox>(account, t => t.PlaceholderText == SR.AccountOtp).Text = backend.CodeFor("window@mail.test");
        Ui.Click(ButtonWith(account, SR.AccountVerify));
        await Ui.Until(() => account.GetVisualDescendantsText().Contains(string.Format(SR.AccountBound, "window@mail.test")));
        // The bound account lists the order made above, whose number starts with SR.
        await Ui.Until(() => account.GetVisualDescendantsText().Contains(string.Format(SR.AccountOrder, "SR")));

        Ui.Click(ButtonWith(account, SR.AccountChangeEmail));
        Ui.Find<TextBox>(account, t => t.PlaceholderText == SR.AccountNewEmail).Text = "second@mail.test";
        Ui.Click(ButtonWith(account, SR.AccountSend));
        await Ui.Until(() => backend.Output.Any(l => l.StartsWith("mail to second@mail.test")));
        // Changing the email needs codes from both the old address and the new one.
        Ui.Find<TextBox>(account, t => t.PlaceholderText == SR.AccountOldOtp).Text = backend.CodeFor("window@mail.test");
        Ui.Find<TextBox>(account, t => t.PlaceholderText == SR.AccountNewOtp).Text = backend.CodeFor("second@mail.test");
        // Ticks the one visible checkbox on the change form.
        Ui.Find<CheckBox>(account, c => c.IsEffectivelyVisible).IsChecked = true;
        Ui.Click(ButtonWith(account, SR.AccountChangeApply));
        // Done once the new email is shown and the apply button is hidden.
        await Ui.Until(() => account.GetVisualDescendantsText().Contains(string.Format(SR.AccountBound, "second@mail.test"))
            && !account.GetVisualDescendantsOfType<Button>().Any(b => Equals(b.Content, SR.AccountChangeApply) && b.IsEffectivelyVisible));

        // Signing out returns the window to the unbound state.
        Ui.Click(ButtonWith(account, SR.AccountLogout));
        await Ui.Until(() => account.GetVisualDescendantsText().Contains(SR.AccountUnbound));
        account.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Settings_rows_change_what_they_say()
    {
        // Page 3 is Settings.
        var window = await Ui.OpenAsync(3);
        var settings = window.Settings;
        var config = AppManager.Instance.Config;

        settings.SystemProxyOn = true;
        await Ui.Settle();
        // Turning the row on sets a system proxy.
        Assert.NotNull(SysProxyHandler.SystemProxy);
        // Another proxy mode chosen in the status bar turns the row off and stays.
        settings.StatusBar.SystemProxySelected = 2;
        await Ui.Settle();
        Assert.Equal((false, 2), (settings.SystemProxyOn, settings.StatusBar.SystemProxySelected));
        settings.SystemProxyOn = true;
        await Ui.Settle();
        settings.SystemProxyOn = false;
        await Ui.Settle();
        // Turning it on and then off again clears the system proxy.
        Assert.Null(SysProxyHandler.SystemProxy);
        settings.EnableTun = true;
        await Ui.Settle();
        // The TUN row starts and stops TUN.
        Assert.True(SysProxyHandler.TunActive);
        settings.EnableTun = false;
        await Ui.Settle();
        Assert.False(SysProxyHandler.TunActive);

        settings.AutoRun = true;
        // Autostart entries go under the xdg folder in the config folder: one file appears when
        // the row is on and none when it is off.
        var autostart = Path.Combine(TestSetup.ConfigDir, "xdg", "autostart");
        await Ui.Until(() => Directory.Exists(autostart) && Directory.GetFiles(autostart).Length == 1);
        settings.AutoRun = false;
        await Ui.Until(() => Directory.GetFiles(autostart).Length == 0);

        // Picks a routing other than the current one; choosing it is saved to the config at once.
        var routing = settings.StatusBar.RoutingItems.First(r => r.Id != settings.StatusBar.SelectedRouting.Id);
        settings.StatusBar.SelectedRouting = routing;
        Assert.Equal(routing.Id, config.RoutingBasicItem.RoutingIndexId);
        // Every launch: the next window refreshes the free servers although they are there.
        settings.SelectedFrequency = settings.FrequencyOptions.First(f => f.Value == FreeNodeService.FrequencyEach);
        // Pauses so the next stored millisecond time is larger, then a newly opened window must
        // refresh.
        var refreshed = Obvora.Core.Storage.CoreStore.Instance.GetLong("free_nodes_last_refresh_ms");
        await Task.Delay(20);
        var next = Ui.OpenMainWindow();
        await Ui.Until(() => Obvora.Core.Storage.CoreStore.Instance.GetLong("free_nodes_last_refresh_ms") > refreshed && !next.Home.IsRefreshing);
        next.Close();
        // Back to manual so later windows do not refresh at launch.
        settings.SelectedFrequency = settings.FrequencyOptions.First(f => f.Value == FreeNodeService.FrequencyManual);

        settings.Theme.CurrentTheme = "Dark";
        // The theme choice sets the app's requested theme variant.
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        settings.Theme.CurrentTheme = "FollowSystem";
        settings.Theme.CurrentFontSize = 18;
        await Ui.Until(() => window.FontSize == 18);
        settings.Theme.CurrentFontSize = 14;
        settings.Theme.CurrentLanguage = "fr";
        // French texts take over at once.
        Assert.Equal("Paramètres", SR.Settings);
        settings.Theme.CurrentLanguage = "";

        Ui.Find<Expander>(window, "expLogs").IsExpanded = true;
        ServiceLib.Common.Logging.SaveLog("settings test line");
        // With the logs expander open, a line saved to the log appears in the log box.
        await Ui.Until(() => window.GetVisualDescendantsOfType<TextBox>().FirstOrDefault(t => t.Name == "txtLog")?.Text?.Contains("settings test line") == true);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Advanced_buttons_do_their_work_or_say_they_are_not_part_of_this_program()
    {
        var window = await Ui.OpenAsync(3);
        var settings = window.Settings;

        await settings.OptionSettingCmd.Execute();
        await settings.CheckCoreUpdateCmd.Execute();
        // Options and core update each show a notice about their dialog instead of doing work.
        await Ui.Until(() => Ui.Notices(window).Contains("Options: this dialog") && Ui.Notices(window).Contains(SR.UpdateCore + ": this dialog"));
        await settings.PresetRussiaCmd.Execute();
        // Each preset sets its own routing id.
        Assert.Equal("russia", AppManager.Instance.Config.RoutingBasicItem.RoutingIndexId);
        await settings.PresetDefaultCmd.Execute();
        Assert.Equal("bypass-lan", AppManager.Instance.Config.RoutingBasicItem.RoutingIndexId);

        var local = (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!.First();
        await ProfileExManager.Instance.SetTestDelay(local, 42);
        await settings.ClearStatsCmd.Execute();
        // After a delay is recorded, clearing stats empties the extended profile table.
        Assert.Empty(await ProfileExManager.Instance.GetProfileExs());

        await Obvora.Tests.Desktop.Ui.SetClipboard(window, Links.Trojan("From clipboard", 18623));
        await settings.ImportClipboardCmd.Execute();
        // Clipboard import adds the link to the current group.
        Assert.Contains(await AppManager.Instance.ProfileItems(AppManager.Instance.Config.SubIndexId) ?? [], p => p.Remarks == "From clipboard");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Member_features_stay_locked_and_work_behind_the_lock()
    {
        var window = await Ui.OpenAsync(3);
        var settings = window.Settings;
        var split = window.GetVisualDescendantsOfType<AppSplitPanel>().Single();
        Assert.False(Ui.Find<ComboBox>(split, "cmbAppSplitMode").IsEffectivelyEnabled);
        Assert.False(Ui.Find<ToggleSwitch>(window, "togSecureBrowsing").IsEnabled);
        settings.AutoSwitch = true;
        // Without entitlement, the app-split mode box and the secure-browsing switch are disabled,
        // and turning auto-switch on does not enable the service.
        Assert.False(AutoSwitchService.Enabled);

        try
        {
            Ui.Entitle();
            // Waits for the page to notice the entitlement.
            await Ui.Until(() => settings.IsEntitled && Ui.Find<ComboBox>(split, "cmbAppSplitMode").IsEffectivelyEnabled);

            // Per-app proxy: the chosen app's rule reaches the running core.
            var servers = (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!;
            await window.Main.ProfilesViewModel.SetDefaultServer(servers.First(p => p.Remarks == "Local VMess").IndexId);
            // Uses the local VMess server and reloads the core.
            await window.Main.Reload();
            AppSplit.Entries = [new() { Name = "curl", Path = "/usr/bin/curl" }];
            Ui.Find<ComboBox>(split, "cmbAppSplitMode").SelectedIndex = 1;
            // Choosing mode 1 rewrites config.json; the test waits for curl's path to appear in it
            // and for the config to stop being stale.
            await Ui.Until(() => File.ReadAllText(Path.Combine(TestSetup.ConfigDir, "config.json")).Contains("/usr/bin/curl") && !ProductCoreConfig.IsStale);
            // Secure browsing's block rule stays the first rule, ahead of the per-app rules.
            var rules = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(TestSetup.ConfigDir, "config.json")))!["routing"]!["rules"]!;
            Assert.Equal(Obvora.Core.Security.SecureBrowsing.SinkholeTag, (string?)rules[0]!["outboundTag"]);

            // Turns per-app mode off again directly.
            AppSplit.Mode = AppSplit.ModeOff;
            AppSplit.Entries = [];

            // Secure browsing off takes its rule out of the running core.
            settings.SecureBrowsing = false;
            await Ui.Until(() => !File.ReadAllText(Path.Combine(TestSetup.ConfigDir, "config.json")).Contains(Obvora.Core.Security.SecureBrowsing.SinkholeTag));
            // Turns secure browsing back on.
            settings.SecureBrowsing = true;

            // Auto-switch: a failing server makes way for the next one that works.
            settings.AutoSwitch = true;
            Assert.True(AutoSwitchService.Enabled);
            // Adds a server the test expects to fail its availability check.
            await ConfigHandler.AddBatchServers(AppManager.Instance.Config, Links.Trojan("Broken", 18623), ProfileAccessPolicy.FreeSubId, false);
            var broken = (await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId))!.Single(p => p.Remarks == "Broken");
            // Uses the program's default ping test URL.
            AppManager.Instance.Config.SpeedTestItem.SpeedPingTestUrl = ServiceLib.Global.SpeedPingTestUrl;
            await window.Main.ProfilesViewModel.SetDefaultServer(broken.IndexId);
            await window.Main.Reload();
            // A window of another test may restart the core under a test; the failing test is made again then.
            bool Switched() => CoreManager.Instance.RunningProfile is { } running && running.IndexId != broken.IndexId
                && Ui.Notices(window).Contains(string.Format(SR.AutoSwitchTrying, "").TrimEnd());
            // Up to five availability tests, each followed by up to ten seconds of checks every
            // 100 ms.
            for (var i = 0; i < 5 && !Switched(); i++)
            {
                await StatusBarViewModel.Instance.TestServerAvailability();
                for (var wait = 0; wait < 100 && !Switched(); wait++)
                {
                    await Task.Delay(100);
                }
            }
            // If the switch never happens, the message shows the running server, the status and
            // the notices.
            Assert.True(Switched(), $"{CoreManager.Instance.RunningProfile?.Remarks} | {StatusBarViewModel.Instance.RunningInfoDisplay} | {Ui.Notices(window)}");
        }
        finally
        {
            // Restores auto-switch, per-app settings, entitlement and the core for later tests.
            AutoSwitchService.Enabled = false;
            AppSplit.Mode = AppSplit.ModeOff;
            AppSplit.Entries = [];
            EntitlementStore.Clear();
            await CoreManager.Instance.CoreStop();
        }
        window.Close();
    }

    /// <summary>
    /// Only visible buttons count, because the account window's forms reuse labels such as Send.
    /// </summary>
    private static Button ButtonWith(Visual root, string text) =>
        root.GetVisualDescendantsOfType<Button>().First(b => Equals(b.Content, text) && b.IsEffectivelyVisible);
}

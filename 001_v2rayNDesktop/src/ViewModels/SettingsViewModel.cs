using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Extensions;
using ReactiveUI.SourceGenerators;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using v2rayN.Desktop.Common;
using ServiceLib.ViewModels;
using Obvora.Core;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Security;

namespace v2rayN.Desktop.ViewModels;

/// <summary>
/// Display option for the subscription frequency dropdown.
/// </summary>
public sealed record FrequencyOption(string Value, string Display)
{
    /// <summary>
    /// The dropdown shows the localized text, while Value holds the stable key that is stored.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// The Settings tab: System Proxy, TUN, Auto-run, Secure Browsing, then
/// About and rarely-used entries.
/// </summary>
public partial class SettingsViewModel : MyReactiveObject
{
    // The window's own view-model, for the rare-action button commands.
    private readonly MainWindowViewModel _main;

    // Guards toggle sync so an entitlement change doesn't fire a reload
    // or change the auto-switch setting.
    private bool _syncingEntitlement;

    // Kept for the app-update "Check now" action in the About card.
    private readonly HomeViewModel _home;

    // Status-bar state, shared with the main window (same properties it bound);
    // TwoWay on the switches keeps it in step.
    public StatusBarViewModel StatusBar { get; } = StatusBarViewModel.Instance;

    // Theme dropdown + apply/save — own VM so ThemeView can bind to it
    // (the switcher row in Settings embeds that view).
    public ThemeSettingViewModel Theme { get; } = new();

    [Reactive]
    public partial bool SystemProxyOn { get; set; }

    [Reactive]
    public partial bool EnableTun { get; set; }

    [Reactive]
    public partial bool SecureBrowsing { get; set; }

    /// <summary>
    /// Whether the "total blocked" group is shown (entitled and something blocked).
    /// </summary>
    [Reactive]
    public partial bool HasBlockStats { get; set; }

    // Auto-switch between connections when the current one degrades.
    [Reactive]
    public partial bool AutoSwitch { get; set; }

    /// <summary>
    /// The "total blocked" group text: the lifetime total plus a
    /// trailing 7-day total. Localized.
    /// </summary>
    [Reactive]
    public partial string BlockStatsText { get; set; }

    [Reactive]
    public partial bool IsEntitled { get; set; }

    [Reactive]
    public partial bool AutoRun { get; set; }

    // Behaviour switch backing the config directly (Hide2TrayWhenClose).
    [Reactive]
    public partial bool HideToTray { get; set; }

    [Reactive]
    public partial string LocalPortText { get; set; }

    [Reactive]
    public partial string AboutText { get; set; }

    [Reactive]
    public partial bool IsWindows { get; set; }

    /// <summary>Re-apply the running config.</summary>
    public Task ReloadCoreAsync() => _main.Reload();

    /// <summary>Refresh the "total blocked" group: lifetime total headline plus a
    /// trailing 7-day total. Hidden when not entitled or nothing has been blocked.</summary>
    private void RefreshBlockStats()
    {
        var stats = BlockStats.Current;
        // The text is always built, even while the group is hidden, so it is current as soon as
        // entitlement or a first block makes the group visible.
        HasBlockStats = IsEntitled && stats.Total > 0;
        BlockStatsText = string.Format(SR.BlockStats,
            stats.Total, BlockStatsPolicy.LastSevenDays(stats, DateTime.Now));
    }

    [Reactive]
    public partial FrequencyOption SelectedFrequency { get; set; }

    public List<FrequencyOption> FrequencyOptions { get; } =
    [
        new(FreeNodeService.FrequencyEach, SR.FrequencyEach),
        new(FreeNodeService.FrequencyDay, SR.FrequencyDay),
        new(FreeNodeService.FrequencyManual, SR.FrequencyManual),
    ];

    // Shared window-level commands each settings row's button fires.
    public ReactiveCommand<RxVoid, RxVoid> OptionSettingCmd => _main.OptionSettingCmd;
    public ReactiveCommand<RxVoid, RxVoid> RoutingSettingCmd => _main.RoutingSettingCmd;
    public ReactiveCommand<RxVoid, RxVoid> DnsSettingCmd => _main.DNSSettingCmd;
    public ReactiveCommand<RxVoid, RxVoid> SubSettingCmd => _main.SubSettingCmd;
    public ReactiveCommand<RxVoid, RxVoid> FullTemplateCmd => _main.FullConfigTemplateCmd;
    public ReactiveCommand<RxVoid, RxVoid> HotkeyCmd => _main.GlobalHotkeySettingCmd;
    public ReactiveCommand<RxVoid, RxVoid> OpenFolderCmd => _main.OpenTheFileLocationCmd;
    public ReactiveCommand<RxVoid, RxVoid> ClearStatsCmd => _main.ClearServerStatisticsCmd;
    public ReactiveCommand<RxVoid, RxVoid> ImportClipboardCmd => _main.AddServerViaClipboardCmd;
    public ReactiveCommand<RxVoid, RxVoid> ScanScreenCmd => _main.AddServerViaScanCmd;
    public ReactiveCommand<RxVoid, RxVoid> PresetDefaultCmd => _main.RegionalPresetDefaultCmd;
    public ReactiveCommand<RxVoid, RxVoid> PresetRussiaCmd => _main.RegionalPresetRussiaCmd;
    public ReactiveCommand<RxVoid, RxVoid> PresetIranCmd => _main.RegionalPresetIranCmd;
    public ReactiveCommand<RxVoid, RxVoid> RebootAdminCmd => _main.RebootAsAdminCmd;
    public ReactiveCommand<RxVoid, RxVoid> CheckCoreUpdateCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> CheckAppUpdateCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> BackupCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> UwpCmd { get; }

    public EventChannel<string> DialogRequested { get; } = new();

    public SettingsViewModel(MainWindowViewModel main, HomeViewModel home)
    {
        _main = main;
        _home = home;
        _config = AppManager.Instance.Config;

        IsWindows = Utils.IsWindows();
        AboutText = string.Format(SR.About, ProductInfo.VersionName);
        // With no inbound configured the text shows port 0 instead of failing.
        LocalPortText = $"127.0.0.1:{_config.Inbound.FirstOrDefault()?.LocalPort ?? 0}";
        AutoRun = _config.GuiItem.AutoRun;
        HideToTray = _config.UiItem.Hide2TrayWhenClose;
        SystemProxyOn = StatusBar.SystemProxySelected == 1;
        EnableTun = StatusBar.EnableTun;

        IsEntitled = EntitlementStore.IsEntitled();
        // Without entitlement the switch shows off whatever is stored, and the stored value is
        // left as it is.
        SecureBrowsing = IsEntitled && Obvora.Core.Security.SecureBrowsing.Enabled;
        AutoSwitch = IsEntitled && AutoSwitchService.Enabled;
        BlockStatsText = "";
        RefreshBlockStats();
        // Changed can fire off the UI thread, so the refresh is posted to the dispatcher before it
        // touches bound properties.
        BlockStats.Changed += () => Dispatcher.UIThread.Post(RefreshBlockStats);

        // Skip(1) drops the current value that WhenAnyValue emits on subscribe, so building the
        // view-model never writes the auto-switch setting back.
        this.WhenAnyValue(x => x.AutoSwitch)
            .Skip(1)
            .Subscribe(on =>
            {
                // The guard is on while the entitlement handler resyncs the switch, so a
                // lock-driven change to false never turns the stored setting off; a later
                // re-entitlement restores the user's choice.
                if (!_syncingEntitlement && IsEntitled)
                {
                    AutoSwitchService.Enabled = on;
                }
            });

        // When the entitlement changes, recompute the lock gates — Secure
        // Browsing and Auto-switch — from the real state. Guarded so the
        // resync doesn't reload or write the settings back.
        EntitlementCoordinator.Instance.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            var entitled = EntitlementStore.IsEntitled();
            // Only a real flip is acted on; repeated Changed events with the same state leave the
            // switches and stats untouched.
            if (entitled == IsEntitled)
            {
                return;
            }
            IsEntitled = entitled;
            // The flag is set and cleared synchronously around both assignments, and the
            // AutoSwitch and SecureBrowsing handlers read it before their first await, so they see
            // it as true during the resync.
            _syncingEntitlement = true;
            SecureBrowsing = entitled && Obvora.Core.Security.SecureBrowsing.Enabled;
            AutoSwitch = entitled && AutoSwitchService.Enabled;
            _syncingEntitlement = false;
            RefreshBlockStats();
        });

        this.WhenAnyValue(x => x.SecureBrowsing)
            .Skip(1)
            .SubscribeAsync(async on =>
            {
                if (_syncingEntitlement)
                {
                    return; // entitlement change — sync only, no reload
                }
                if (!IsEntitled)
                {
                    return; // locked
                }
                // This check stops a redundant reload when the switch already matches the stored
                // state, for example after it is turned back on following a resync.
                if (Obvora.Core.Security.SecureBrowsing.Enabled == on)
                {
                    return;
                }
                Obvora.Core.Security.SecureBrowsing.Enabled = on;
                // The new setting is written before the reload so the re-applied config picks it
                // up.
                await _main.Reload();
            });

        // Node subscription frequency
        SelectedFrequency = FrequencyOptions.First(f => f.Value == FreeNodeService.Frequency);
        this.WhenAnyValue(x => x.SelectedFrequency)
            .Skip(1)
            .Subscribe(f =>
            {
                // The null check skips a cleared selection, so a reset combo box never writes a
                // null frequency.
                if (f is not null)
                {
                    FreeNodeService.Frequency = f.Value;
                }
            });

        CheckCoreUpdateCmd = ReactiveCommand.Create(() =>
            DialogRequested.Publish("checkupdate"));
        CheckAppUpdateCmd = ReactiveCommand.CreateFromTask(async () =>
            await _home.CheckUpdateAsync(true));
        BackupCmd = ReactiveCommand.Create(() =>
            DialogRequested.Publish("backup"));
        UwpCmd = ReactiveCommand.Create(() =>
            DialogRequested.Publish("uwp"));

        // The status-bar toggles are shared instances — mirror their state into
        // these rows' switches, and push real changes back.
        StatusBar.WhenAnyValue(x => x.SystemProxySelected)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(v => SystemProxyOn = v == 1);
        StatusBar.WhenAnyValue(x => x.EnableTun)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(v => EnableTun = v);

        // The two mirror pairs form a loop: a status-bar change sets this property, which would
        // write the same value back. The inequality checks below end the loop after one round.
        this.WhenAnyValue(x => x.SystemProxyOn)
            .Skip(1)
            .Subscribe(on =>
            {
                // The status bar keeps the proxy mode as an int and only 1 counts as on, so
                // turning the switch off writes 0 only over 1: another mode the bar was set to
                // stays.
                var value = on ? 1 : 0;
                if (StatusBar.SystemProxySelected != value && (on || StatusBar.SystemProxySelected == 1))
                {
                    StatusBar.SystemProxySelected = value;
                }
            });
        this.WhenAnyValue(x => x.EnableTun)
            .Skip(1)
            .Subscribe(v =>
            {
                if (StatusBar.EnableTun != v)
                {
                    StatusBar.EnableTun = v;
                }
            });

        this.WhenAnyValue(x => x.AutoRun)
            .Skip(1)
            .SubscribeAsync(async v =>
            {
                // The startup task is updated from the changed config before the save, so both see
                // the new AutoRun value.
                _config.GuiItem.AutoRun = v;
                await AutoStartupHandler.UpdateTask(_config);
                await ConfigHandler.SaveConfig(_config);
            });
        this.WhenAnyValue(x => x.HideToTray)
            .Skip(1)
            .SubscribeAsync(async v =>
            {
                _config.UiItem.Hide2TrayWhenClose = v;
                await ConfigHandler.SaveConfig(_config);
            });
    }
}

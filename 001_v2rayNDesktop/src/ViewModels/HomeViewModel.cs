/*
 * Drives the home screen. Its reactive properties expose connection, server, mode, traffic,
 * membership, free-server and update text, and its commands connect or disconnect, refresh free
 * servers, install updates and run a speed test. The constructor subscribes to the status bar and
 * main window, and each change flows into UpdateState. UpdateState recomputes the display unless a
 * toggle is running, then starts a server-name lookup that a revision counter guards. Two timers
 * poll traffic every second and check for updates about every six hours. Work that finishes off
 * the UI thread posts its property changes through Dispatcher.UIThread.
 */
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.SourceGenerators;
using Obvora.Core;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Notices;
using Obvora.Core.Policy;
using Obvora.Core.Promo;
using Obvora.Core.Stats;
using Obvora.Core.Storage;
using Obvora.Core.Telemetry;
using Obvora.Core.Update;
using v2rayN.Desktop.Common;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.ViewModels;

namespace v2rayN.Desktop.ViewModels;

/// <summary>
/// The single home screen model: reactive connection state and actions.
/// </summary>
public partial class HomeViewModel : MyReactiveObject
{
    /// <summary>
    /// Used to reload the core, to refresh the profile lists and to watch BlReloadEnabled.
    /// </summary>
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Stops ToggleConnectAsync from running twice at once. It is set before the first await and
    /// cleared in finally, so a second click during a toggle returns at once.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Bumped by each UpdateState call. RefreshServerNameAsync compares the value it captured, so a
    /// lookup started by an older call cannot overwrite newer text. For example, calls 5 and 6 both
    /// start lookups, and the one holding 5 finishes last and writes nothing.
    /// </summary>
    private long _serverNameRevision;

    /// <summary>
    /// Set only in UpdateState. It is true when the core runs, a server summary exists, and either
    /// the system proxy is set or TUN is on.
    /// </summary>
    [Reactive] public partial bool IsConnected { get; set; }

    /// <summary>
    /// Static, so it counts toggle attempts across instances. It goes up once for each attempt that
    /// gets past the _connecting guard, including attempts that end with no server.
    /// </summary>
    public static long ToggleSequence { get; private set; }

    /// <summary>
    /// True during a toggle. UpdateState returns early while it is set, so status-bar changes in
    /// the middle of a toggle do not replace the Connecting or Disconnecting text.
    /// </summary>
    [Reactive] public partial bool IsBusy { get; set; }

    [Reactive] public partial string ConnectionText { get; set; }

    [Reactive] public partial string ConnectButtonText { get; set; }

    [Reactive] public partial string CurrentServerText { get; set; }

    [Reactive] public partial string CurrentServerName { get; set; }

    [Reactive] public partial string ServerInfoText { get; set; }

    [Reactive] public partial string ServerDetailText { get; set; }

    [Reactive] public partial string FreeHintText { get; set; }

    [Reactive] public partial string ModeText { get; set; }

    [Reactive] public partial string ModeHintText { get; set; }

    [Reactive] public partial string SpeedText { get; set; }

    [Reactive] public partial string SpeedDirectText { get; set; }

    [Reactive] public partial string FreeServersText { get; set; }

    [Reactive] public partial bool IsRefreshing { get; set; }

    [Reactive] public partial string MembershipText { get; set; }

    [Reactive] public partial bool IsEntitled { get; set; }

    /// <summary>
    /// Mirrored both ways with the status bar. Equality checks on each side keep the two updates
    /// from feeding each other.
    /// </summary>
    [Reactive] public partial bool EnableTun { get; set; }

    [Reactive] public partial bool HasUpdate { get; set; }

    [Reactive] public partial string UpdateText { get; set; }

    [Reactive] public partial bool IsUpdating { get; set; }

    public ReactiveCommand<RxVoid, RxVoid> ToggleConnectCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> RefreshFreeServersCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> OpenPremiumCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> ApplyUpdateCmd { get; }

    public ReactiveCommand<RxVoid, RxVoid> SpeedTestCmd { get; }

    /// <summary>
    /// Shared status-bar model. Proxy and TUN switching, running-server text and the speed test all
    /// go through it.
    /// </summary>
    private readonly StatusBarViewModel _statusBar = StatusBarViewModel.Instance;

    /// <summary>One-shot requests for windows this model cannot open itself.</summary>
    public EventChannel<RxVoid> ShowServersRequested { get; } = new();

    /// <summary>
    /// Published by OpenPremiumCmd. The window decides what to open.
    /// </summary>
    public EventChannel<RxVoid> OpenPremiumRequested { get; } = new();

    /// <summary>
    /// A pushed forced update finished prefetching its payload off the UI
    /// thread; the window then owns the install, which needs the UI.
    /// </summary>
    public EventChannel<DesktopUpdateInfo> ForcedUpdateReady { get; } = new();

    public HomeViewModel(MainWindowViewModel main)
    {
        _main = main;
        // Config is read first because the TUN seed below and every async method use it.
        _config = AppManager.Instance.Config;
        // Filled with empty strings so bindings see text before UpdateState fills in the real
        // values.
        FreeServersText = MembershipText = ServerInfoText = CurrentServerName
            = CurrentServerText = ConnectButtonText = ConnectionText = "";
        SpeedDirectText = SpeedText = ModeHintText = ModeText = FreeHintText = ServerDetailText = "";
        SpeedTestCmd = ReactiveCommand.CreateFromTask(async () => await _statusBar.TestServerAvailability());

        ToggleConnectCmd = ReactiveCommand.CreateFromTask(ToggleConnectAsync);
        // The button always forces a refresh. The launch path in InitAsync forces one only when no
        // free server is visible.
        RefreshFreeServersCmd = ReactiveCommand.CreateFromTask(() => RefreshFreeServersAsync(force: true));
        OpenPremiumCmd = ReactiveCommand.Create(() => OpenPremiumRequested.Publish());
        ApplyUpdateCmd = ReactiveCommand.CreateFromTask(ApplyUpdateAsync);
        UpdateText = "";

        // Seeded from the saved setting before subscribing. Skip(1) drops the value WhenAnyValue
        // emits on subscribe, so seeding does not push back into the status bar.
        EnableTun = _config.TunModeItem.EnableTun;
        this.WhenAnyValue(x => x.EnableTun).Skip(1).ObserveOn(RxSchedulers.MainThreadScheduler).Subscribe(v =>
        {
            // UpdateState copies the status bar's value into EnableTun. This check keeps that copy
            // from being written back, which would loop.
            if (_statusBar.EnableTun != v)
            {
                _statusBar.EnableTun = v;
            }

            UpdateState();
        });
        // A change to the server display, running info, proxy flag or TUN flag recomputes the
        // state on the main thread.
        _statusBar.WhenAnyValue(x => x.RunningServerDisplay, x => x.RunningInfoDisplay,
                x => x.BlSystemProxySet, x => x.EnableTun)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => UpdateState());
        // A change in the main window's reload flag also recomputes the state.
        _main.WhenAnyValue(x => x.BlReloadEnabled).ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => UpdateState());

        TrafficHistory.Instance.Start();
        // DispatcherTimer ticks on the UI thread, so the handler can set bound properties
        // directly.
        var trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Captured once and compared on each tick, so UpdateState runs only when the running state
        // actually flips.
        var coreWasRunning = CoreManager.Instance.IsRunning;
        trafficTimer.Tick += (_, _) =>
        {
            UpdateTrafficCard();
            // The core can stop without any event reaching this model, so the
            // card re-evaluates as soon as the running state changes.
            var running = CoreManager.Instance.IsRunning;
            if (running != coreWasRunning)
            {
                coreWasRunning = running;
                UpdateState();
            }
        };
        trafficTimer.Start();
        // Fills the card at once instead of waiting for the first tick.
        UpdateTrafficCard();

        // InitAsync does the first check. Timer checks pass manual=false, so they show no notice
        // when nothing new is found.
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) + TimeSpan.FromMinutes(1) };
        // Fire-and-forget is fine here because CheckUpdateAsync catches and logs its own
        // exceptions.
        updateTimer.Tick += (_, _) => _ = CheckUpdateAsync(false);
        updateTimer.Start();

        // The event may be raised off the UI thread, so the work is posted. A stale core config is
        // reloaded only when no toggle is in progress, because a connect reloads on its own.
        EntitlementCoordinator.Instance.Changed += () => Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                UpdateMembership();
                await _main.ProfilesViewModel.RefreshServers();
                if (ProductCoreConfig.IsStale && !IsBusy)
                {
                    await _main.Reload();
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("HomeViewModel.EntitlementChanged", ex);
            }
        });
        // Recovery runs on the UI thread because it sets bound properties and the TUN flag.
        EntitlementCoordinator.Instance.RunningCoreStopped += () => Dispatcher.UIThread.Post(async () => await RecoverFromStoppedCoreAsync());

        // Fills in state and membership once before any event arrives.
        UpdateState();
        UpdateMembership();

        // Not awaited, since a constructor cannot await. InitAsync logs its own failures.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // Awaited before the background services below are started.
            await FreeNodeService.Instance.HideSourceAsync(_config);
            EntitlementCoordinator.Instance.Start(_config);
            PromoService.Instance.Start();
            PromoStats.Instance.Start();
            DesktopNoticeService.Instance.Start();
            Ga4Telemetry.Instance.Start(_config);
            _ = FreeUserPolicyService.Instance.RefreshAsync();
            // Entitlement changes now have two handlers: the constructor's UI refresh and this
            // quota recompute. Policy changes recompute the quota too.
            EntitlementCoordinator.Instance.Changed += () => _ = FreeQuota.RecomputeAsync();
            FreeUserPolicyService.Instance.Changed += () => _ = FreeQuota.RecomputeAsync();
            ProfileAccessHooks.DeniedMessage = SR.PremiumRequired;

            // First update check after start-up. It is not awaited, so it runs alongside the
            // free-server work.
            _ = CheckUpdateAsync(manual: false);
            // A null result from ProfileItems is treated as an empty list.
            var free = await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId) ?? [];
            await UpdateFreeCountAsync();
            await FreeQuota.RecomputeAsync();
            var entitled = EntitlementStore.IsEntitled();
            var hasVisibleServers = free.Any(p => ProfileAccessPolicy.CanAccess(p, entitled));
            // When no free server is visible, the refresh is forced. Otherwise the service's own
            // launch rule decides whether a refresh is due.
            if (FreeNodeService.ShouldRefreshOnLaunch(hasVisibleServers))
            {
                await RefreshFreeServersAsync(!hasVisibleServers);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("HomeViewModel.Init", ex);
        }
    }

    /// <summary>The traffic card: membership pitch when not entitled, otherwise
    /// live speed while connected plus day/total counters (TrafficHistory).</summary>
    private void UpdateTrafficCard()
    {
        // IsEntitled comes from UpdateMembership. Non-members see the pitch instead of counters
        // until the next tick after that flag changes.
        if (!IsEntitled)
        {
            SpeedText = SR.TrafficMemberPitch;
            SpeedDirectText = SR.TrafficMemberHint;
            return;
        }

        // Live speed shows only while connected, and a dash otherwise. The day and total counters,
        // each the sum of down and up bytes, are shown whenever the user is entitled.
        var (up, down) = TrafficHistory.Instance.LiveSpeed();
        var today = TrafficHistory.Instance.Today();
        var total = TrafficHistory.Instance.Total();
        SpeedText = IsConnected
            ? $"↓ {Utils.HumanFy(down)}/s   ↑ {Utils.HumanFy(up)}/s"
            : "—";
        SpeedDirectText = string.Format(SR.TodayAndTotal, Utils.HumanFy(today.Down + today.Up),
            Utils.HumanFy(total.Down + total.Up));
    }

    /// <summary>Checks the latest desktop build. Every successful check
    /// predownloads the payload off the UI thread; only a successful prefetch
    /// marks it ready. Forced updates additionally raise the UI-side install.</summary>
    public async Task CheckUpdateAsync(bool manual)
    {
        // Can run from the timer, from InitAsync or from a manual action. Every property change is
        // posted to the UI thread.
        try
        {
            if (manual)
            {
                // A manual check also refreshes the promos.
                _ = PromoService.Instance.RefreshAsync(true);
            }

            var result = await DesktopUpdateService.Instance.CheckAsync(_config, manual);
            // A null plan means no newer build. The banner is cleared, and only a manual check
            // says so in a notice.
            if (result is not { } plan)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    HasUpdate = false;
                    UpdateText = "";
                    if (manual)
                    {
                        NoticeManager.Instance.Enqueue(SR.NoUpdate);
                    }
                });
                return;
            }

            // This build cannot install updates itself, so it only announces the new version and
            // stops before any download.
            if (!DesktopUpdateService.CanSelfUpdate)
            {
                // This build cannot update itself: only announce the new version.
                Dispatcher.UIThread.Post(() =>
                {
                    HasUpdate = true;
                    UpdateText = string.Format(SR.UpdateAvailable, plan.VersionName);
                });
                return;
            }

            // The payload counts as already downloaded when the prefetched payload's SHA-256
            // matches the plan. The "downloading in background" notice appears only on a manual
            // check of a payload not yet prefetched.
            var ready = DesktopUpdateService.Instance.Ready?.Sha256 == plan.Sha256;
            if (!ready && manual)
            {
                NoticeManager.Instance.Enqueue(string.Format(SR.UpdateDownloadingInBackground, plan.VersionName));
            }

            // Replaced by the prefetch result, so the text reads "ready" only after a successful
            // download.
            ready = await DesktopUpdateService.Instance.PrefetchAsync(plan);
            Dispatcher.UIThread.Post(() =>
            {
                HasUpdate = true;
                UpdateText = string.Format(ready ? SR.UpdateReady : SR.UpdateAvailable, plan.VersionName);
                // A forced update is handed to the window only when the payload is ready and the
                // service still allows another forced attempt.
                if (ready && plan.Forced && !DesktopUpdateService.ForcedAttemptsExhausted(plan))
                {
                    ForcedUpdateReady.Publish(plan);
                }
            });
        }
        catch (Exception ex)
        {
            Logging.SaveLog("HomeViewModel.CheckUpdate", ex);
        }
    }

    public async Task ApplyUpdateAsync()
    {
        // Uses the plan the service currently holds as available. Nothing is done without one, or
        // while an install is already running.
        var info = DesktopUpdateService.Instance.Available;
        if (info is null || IsUpdating)
        {
            return;
        }

        // A build that cannot install updates itself opens the releases page in a browser and
        // tells the user to update from there.
        if (!DesktopUpdateService.CanSelfUpdate)
        {
            ProcUtils.ProcessStart("https://releases.example/desktop/releases", "");
            NoticeManager.Instance.Enqueue(SR.UpdateFromPage);
            return;
        }

        IsUpdating = true;
        try
        {
            // The progress callback may run on another thread, so it posts to the UI. p is a
            // fraction, so 0.427 shows as 42 after the int cast drops the decimals.
            var progress = new Progress<double>(p => Dispatcher.UIThread.Post(
                () => UpdateText = string.Format(SR.Downloading, (int)(p * 100))));
            // Passes CancellationToken.None, so once started the download runs until the service
            // returns.
            var payload = await DesktopUpdateService.Instance.DownloadAsync(info, progress, CancellationToken.None);
            // A null payload means the download failed. Only a notice is shown.
            if (payload is null)
            {
                NoticeManager.Instance.Enqueue(SR.UpdateFailed);
                return;
            }

            // When the installer cannot apply the payload, the releases page is opened as the
            // fallback.
            if (!await DesktopUpdateService.Instance.ApplyAsync(payload))
            {
                ProcUtils.ProcessStart("https://releases.example/desktop/releases", "");
                NoticeManager.Instance.Enqueue(SR.UpdaterUnavailable);
                return;
            }

            UpdateText = string.Format(SR.UpdateReady, info.VersionName);
        }
        finally
        {
            // Reset even when a step throws. The exception itself still propagates to the command.
            IsUpdating = false;
        }
    }

    public async Task RefreshFreeServersAsync(bool force)
    {
        // Skips the call while a refresh is already marked. The flag is set through a UI post, not
        // on this line.
        if (IsRefreshing)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            IsRefreshing = true;
            FreeServersText = SR.Refreshing;
        });

        // Records whether a default server existed before the refresh, so an import that sets the
        // first one can request a reload.
        var hadActiveServer = _config.IndexId.IsNotEmpty();
        var result = await FreeNodeService.Instance.RefreshAsync(_config, force);
        // Every result rebuilds the lists and counts; only Imported and Empty also show a
        // notice, and other statuses show nothing.
        Dispatcher.UIThread.Post(async () =>
        {
            // The lists, the free count and the quota are rebuilt in this order for every status
            // before any notice.
            IsRefreshing = false;
            await _main.ProfilesViewModel.RefreshSubscriptions();
            await _main.ProfilesViewModel.RefreshServers();
            await UpdateFreeCountAsync();
            await FreeQuota.RecomputeAsync();
            switch (result.Status)
            {
                case FreeNodeRefreshStatus.Imported:
                    var profiles = await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId) ?? [];
                    // Counts only the imported servers the user may use, using the current
                    // entitlement.
                    var visibleCount = profiles.Count(p => ProfileAccessPolicy.CanAccess(p, EntitlementStore.IsEntitled()));
                    NoticeManager.Instance.Enqueue(string.Format(SR.RefreshDone, visibleCount));
                    // The refresh chose the first active server, so the window is asked to start
                    // the core with it.
                    if (!hadActiveServer && _config.IndexId.IsNotEmpty())
                    {
                        _main.ProfilesViewModel.ReloadRequested.Publish();
                    }
                    break;
                case FreeNodeRefreshStatus.Empty:
                    NoticeManager.Instance.Enqueue(SR.RefreshFailed);
                    break;
            }
        });
    }

    private async Task UpdateFreeCountAsync()
    {
        // Same visibility rule as the launch check: free servers the current entitlement allows.
        var profiles = await AppManager.Instance.ProfileItems(ProfileAccessPolicy.FreeSubId) ?? [];
        var entitled = EntitlementStore.IsEntitled();
        var visible = profiles.Where(p => ProfileAccessPolicy.CanAccess(p, entitled)).ToList();
        var count = visible.Count;
        FreeServersText = string.Format(SR.ServerCount, count);
        // The hint shows the time of the last refresh.
        var last = CoreStore.Instance.GetLong("free_nodes_last_refresh_ms");
        // The stored value is Unix milliseconds. Zero or a negative value means no refresh was
        // recorded and gives an empty hint. Otherwise it shows local hour and minute, such as
        // "14:05".
        FreeHintText = last <= 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(last).ToLocalTime().ToString("HH:mm");
    }

    public async Task ToggleConnectAsync()
    {
        if (_connecting)
        {
            return;
        }

        _connecting = true;
        ToggleSequence++;
        try
        {
            // Disconnect path. Clearing EnableTun reaches the status bar through the constructor's
            // subscription. SystemProxySelected 0 clears the proxy. The wait lasts up to 10
            // seconds (the default of 100 tenths).
            if (IsConnected)
            {
                IsBusy = true;
                ConnectionText = SR.Disconnecting;
                if (_statusBar.EnableTun)
                {
                    EnableTun = false;
                }

                _statusBar.SystemProxySelected = 0;
                await WaitUntilAsync(() => !_statusBar.BlSystemProxySet && !_statusBar.EnableTun);
            }
            else
            {
                // Connect path. With no default server the user is asked to choose one, and
                // finally still clears the busy state.
                var server = await ConfigHandler.GetDefaultServer(_config);
                if (server is null)
                {
                    NoticeManager.Instance.Enqueue(SR.NoServer);
                    ShowServersRequested.Publish();
                    return;
                }

                IsBusy = true;
                ConnectionText = SR.Connecting;
                // reload when the core does not run the selected server or its config is stale
                if (!CoreManager.Instance.IsRunningFor(server.IndexId) || ProductCoreConfig.IsStale)
                {
                    // Waits up to 3 seconds (30 tenths) for the core to run the chosen server.
                    await _main.Reload();
                    await WaitUntilAsync(() => CoreManager.Instance.IsRunningFor(server.IndexId), 30);
                }

                // WaitUntilAsync does not report a timeout, so this recheck decides whether the
                // connect failed.
                if (!CoreManager.Instance.IsRunningFor(server.IndexId))
                {
                    NoticeManager.Instance.Enqueue(SR.ConnectFailed);
                    return;
                }

                // System proxy on (1). The wait lasts up to 10 seconds for the status bar to
                // confirm it.
                _statusBar.SystemProxySelected = 1;
                await WaitUntilAsync(() => _statusBar.BlSystemProxySet);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("HomeViewModel.ToggleConnect", ex);
        }
        finally
        {
            // Both flags are cleared before UpdateState, since a busy model would skip the update.
            _connecting = false;
            IsBusy = false;
            UpdateState();
        }
    }

    private async Task RecoverFromStoppedCoreAsync()
    {
        try
        {
            // A stopped core can come from losing the last entitlement window.
            // Before giving up, try the next available allowed server.
            var profiles = await AppManager.Instance.ProfileItems(_config.SubIndexId);
            // Candidates come from the current subscription only. Complex config types and servers
            // the access hooks reject are left out.
            var candidates = (profiles ?? []).Where(p => !p.ConfigType.IsComplexType() && ProfileAccessHooks.IsAllowed(p)).ToList();
            // Last measured delay for each profile id, used to rank the candidates.
            var delays = (await ProfileExManager.Instance.GetProfileExs()).ToDictionary(e => e.IndexId, e => e.Delay);
            var ids = candidates.Select(p => p.IndexId).ToList();
            // No server is rejected and no failure info is supplied, so the choice rests on the
            // ids and delays alone.
            var rejected = new HashSet<string>();
            int? DelayOf(string id) => delays.TryGetValue(id, out var delay) ? delay : null;
            ServerSelectionPolicy.FailureInfo? FailureOf(string _) => null;
            var next = ServerSelectionPolicy.NextAvailableServer(
                ids, rejected, DelayOf, FailureOf, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ServerSelectionPolicy.DefaultFailureCooldownMillis);
            if (next is not null)
            {
                await _main.ProfilesViewModel.SetDefaultServer(next);
                // Reloads explicitly only when the config now points at the chosen server.
                if (_config.IndexId == next)
                {
                    await _main.Reload();
                }

                // Up to 3 seconds. Once the core runs the new server, recovery is done and the
                // connection stays up.
                await WaitUntilAsync(() => CoreManager.Instance.IsRunningFor(next), 30);
                if (CoreManager.Instance.IsRunningFor(next))
                {
                    return;
                }
            }

            // No server could take over, so TUN and the system proxy are switched off and the user
            // is told the membership ended.
            if (_statusBar.EnableTun)
            {
                EnableTun = false;
            }

            _statusBar.SystemProxySelected = 0;
            NoticeManager.Instance.Enqueue(SR.MembershipEndedDisconnected);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("HomeViewModel.RecoverFromStoppedCore", ex);
        }
        finally
        {
            // Runs on success, on failure and on early return, so the card always shows the
            // outcome.
            UpdateState();
        }
    }

    /// <summary>
    /// Polls every 100 ms, checking before each delay, so a condition already met returns at once.
    /// With 30 the wait lasts about 3 seconds at most. It never reports a timeout, so callers
    /// recheck.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> done, int tenthsOfASecond = 100)
    {
        for (var i = 0; i < tenthsOfASecond && !done(); i++)
        {
            await Task.Delay(100);
        }
    }

    private void UpdateState()
    {
        if (IsBusy)
        {
            return;
        }

        // Taken after the busy check, so skipped calls do not bump the revision.
        var revision = ++_serverNameRevision;
        var runningProfile = CoreManager.Instance.RunningProfile;
        // Prefers the running profile's summary, with the status-bar text as fallback. The "check
        // server settings" placeholder counts as no server.
        var summary = runningProfile?.GetSummary() ?? _statusBar.RunningServerDisplay;
        var hasServer = !string.IsNullOrWhiteSpace(summary) && summary != ResUI.CheckServerSettings;
        // For example, a running core plus a summary with TUN on gives connected even when the
        // system proxy is not set.
        IsConnected = CoreManager.Instance.IsRunning && hasServer && (_statusBar.BlSystemProxySet || _statusBar.EnableTun);
        ConnectionText = IsConnected ? SR.Connected + " · " + (_statusBar.EnableTun ? "TUN" : SR.ModeSystemProxy) : SR.Disconnected;
        ConnectButtonText = IsConnected ? SR.DisconnectHint : SR.ConnectHint;
        CurrentServerText = hasServer ? summary : SR.NoServer;
        // Trailing "none" parts are removed. The detail line stays empty without a server.
        var info = CleanRunningInfo(_statusBar.RunningInfoDisplay);
        ServerInfoText = info;
        ServerDetailText = hasServer ? info : "";

        ModeText = _statusBar.EnableTun ? SR.ModeTun : SR.ModeSystemProxy;
        ModeHintText = _statusBar.EnableTun ? SR.ModeDescTun : SR.ModeDescProxy;
        // Copies the status bar's TUN flag back. The constructor's subscription sees the same
        // value and does not write it again.
        if (EnableTun != _statusBar.EnableTun)
        {
            EnableTun = _statusBar.EnableTun;
        }

        // Not awaited. The revision lets the lookup drop itself when a newer update has started.
        _ = RefreshServerNameAsync(hasServer, runningProfile, revision);
    }

    private async Task RefreshServerNameAsync(bool hasServer, ProfileItem? runningProfile, long revision)
    {
        try
        {
            // Captured before the await so a selection change during the lookup can be detected.
            var selectedId = _config.IndexId;
            // The running profile is used directly. Otherwise the default server is looked up, and
            // only when a summary exists.
            var server = runningProfile ?? (hasServer ? await ConfigHandler.GetDefaultServer(_config) : null);
            // A newer UpdateState or a toggle started during the lookup, so this result is
            // discarded.
            if (revision != _serverNameRevision || IsBusy)
            {
                return;
            }

            // A process can stop without any UI action (losing the last
            // entitlement window); the revision captured for this refresh then
            // still matches, so re-evaluate instead of leaving the stale
            // running name on the card.
            if (runningProfile is null
                && (CoreManager.Instance.RunningProfile is not null || selectedId != _config.IndexId))
            {
                UpdateState();
                return;
            }

            // No server resolved, so the name is cleared and the texts from UpdateState stay.
            if (server is null)
            {
                CurrentServerName = "";
                return;
            }

            // The protected marker is stripped and the remarks trimmed to give the displayed name.
            // Null remarks become an empty name.
            CurrentServerName = ProfileAccessPolicy.StripProtectedMarker(server.Remarks ?? "").Trim();
            // Member-only servers show their config type and name. Their info line is cut to the
            // latency part.
            if (ProfileAccessPolicy.IsMemberOnly(server))
            {
                CurrentServerText = $"[{server.ConfigType}] {CurrentServerName}";
                ServerInfoText = ServerDetailText = LatencyOnly(ServerInfoText); // keep just the leading latency figure
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("HomeViewModel.RefreshServerName", ex);
        }
    }

    /// <summary>
    /// Drops a trailing "none" fragment from the running-info line.
    /// </summary>
    private static string CleanRunningInfo(string text)
    {
        // Null, empty or whitespace input gives an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var value = text.Trim();
        // The full-width comma is checked first, then ", " and then ",". At most one suffix is
        // removed; for example, "120ms, none" becomes "120ms".
        foreach (var separator in new[] { "，", ", ", "," })
        {
            var suffix = separator + "none";
            if (value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return value[..^suffix.Length];
            }
        }

        // A line that is just "none" is dropped too.
        return value.Equals("none", StringComparison.OrdinalIgnoreCase) ? "" : value;
    }

    /// <summary>Keeps only the leading latency figure of the running-info line.</summary>
    private static string LatencyOnly(string text)
    {
        // Splits at the first ASCII or full-width comma. For example, "85ms, x" gives "85ms", and
        // text without a comma comes back whole.
        var comma = text.IndexOfAny(new[] { '，', ',' });
        return comma < 0 ? text : text[..comma].Trim();
    }

    private void UpdateMembership()
    {
        // An entitled user with no stored record still gets the not-member text.
        var record = EntitlementStore.Read();
        IsEntitled = EntitlementStore.IsEntitled();
        if (IsEntitled && record is not null)
        {
            // prefer the expiry date; fall back to the end of the validity window
            var until = record.ExpiresAtMillis > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(record.ExpiresAtMillis).ToLocalTime()
                : DateTimeOffset.FromUnixTimeMilliseconds(record.ValidUntilMillis).ToLocalTime();
            // Shown as a local date, such as "2030-01-31".
            MembershipText = string.Format(SR.MemberUntil, until.ToString("yyyy-MM-dd"));
        }
        else
        {
            MembershipText = SR.NotMember;
        }

        // Free-server visibility depends on entitlement, so the count is rebuilt as well. The call
        // is not awaited.
        _ = UpdateFreeCountAsync();
    }
}

// Stand-in for the outside library ServiceLib: its status bar view model.
using System.Diagnostics;
using System.Net;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.ViewModels;

/// <summary>What runs and how: system proxy, TUN, routing, the running server and its test.</summary>
public sealed class StatusBarViewModel : MyReactiveObject
{
    private static readonly Lazy<StatusBarViewModel> _instance = new(() => new StatusBarViewModel());
    public static StatusBarViewModel Instance => _instance.Value;

    private int _systemProxySelected;
    private bool _blSystemProxySet;
    private bool _enableTun;
    private string _runningServerDisplay = "";
    private string _runningInfoDisplay = "";
    private RoutingItem _selectedRouting;

    private StatusBarViewModel()
    {
        _systemProxySelected = _config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange ? 1 : 0;
        _blSystemProxySet = _systemProxySelected == 1;
        _enableTun = _config.TunModeItem.EnableTun;
        _selectedRouting = CoreConfigHandler.SelectedRouting(_config);
        SysProxyHandler.UpdateSysProxy(_config);
    }

    /// <summary>The delay each availability test measured for the running server (-1 failed).</summary>
    public EventChannel<int> AvailabilityTested { get; } = new();

    /// <summary>Asks the window's main model to restart the core with the current settings.</summary>
    public EventChannel<RxVoid> ReloadRequested { get; } = new();

    public List<RoutingItem> RoutingItems => CoreConfigHandler.RoutingItems;

    public RoutingItem SelectedRouting
    {
        get => _selectedRouting;
        set
        {
            if (value is null || value.Id == _selectedRouting.Id)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _selectedRouting, value);
            _config.RoutingBasicItem.RoutingIndexId = value.Id;
            _ = ConfigHandler.SaveConfig(_config);
            ReloadRequested.Publish(default);
        }
    }

    /// <summary>0 clears the system proxy, 1 points it at the local HTTP inbound.</summary>
    public int SystemProxySelected
    {
        get => _systemProxySelected;
        set
        {
            if (value == _systemProxySelected)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _systemProxySelected, value);
            // In this stub, every value other than 1 clears the system proxy. ServiceLib has two
            // more choices, 2 and 3, which leave the system proxy unchanged and set PAC mode.
            _config.SystemProxyItem.SysProxyType = value == 1 ? ESysProxyType.ForcedChange : ESysProxyType.ForcedClear;
            SysProxyHandler.UpdateSysProxy(_config);
            BlSystemProxySet = SysProxyHandler.SystemProxy is not null;
            _ = ConfigHandler.SaveConfig(_config);
        }
    }

    public bool BlSystemProxySet
    {
        get => _blSystemProxySet;
        private set => this.RaiseAndSetIfChanged(ref _blSystemProxySet, value);
    }

    public bool EnableTun
    {
        get => _enableTun;
        set
        {
            if (value == _enableTun)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _enableTun, value);
            _config.TunModeItem.EnableTun = value;
            SysProxyHandler.UpdateTun(value);
            _ = ConfigHandler.SaveConfig(_config);
            ReloadRequested.Publish(default);
        }
    }

    public string RunningServerDisplay
    {
        get => _runningServerDisplay;
        private set => this.RaiseAndSetIfChanged(ref _runningServerDisplay, value);
    }

    public string RunningInfoDisplay
    {
        get => _runningInfoDisplay;
        private set => this.RaiseAndSetIfChanged(ref _runningInfoDisplay, value);
    }

    /// <summary>Shows the running server, else the selected one, or asks to check the settings when no server is usable.</summary>
    public async Task RefreshRunningServer()
    {
        var server = CoreManager.Instance.RunningProfile ?? await ConfigHandler.GetDefaultServer(_config);
        RunningServerDisplay = server?.GetSummary() ?? ResUI.CheckServerSettings;
        if (!CoreManager.Instance.IsRunning)
        {
            RunningInfoDisplay = "";
        }
    }

    /// <summary>Measures one request through the local proxy to the configured test URL: "123 ms, none" (no exit information here), or a failure.</summary>
    public async Task TestServerAvailability()
    {
        if (!CoreManager.Instance.IsRunning)
        {
            RunningInfoDisplay = ResUI.CheckServerSettings;
            return;
        }
        var proxy = new WebProxy($"http://127.0.0.1:{_config.Inbound[0].LocalPort + 1}");
        using var http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true }) { Timeout = TimeSpan.FromSeconds(10) };
        var watch = Stopwatch.StartNew();
        int delay;
        try
        {
            using var response = await http.GetAsync(_config.SpeedTestItem.SpeedPingTestUrl, HttpCompletionOption.ResponseHeadersRead);
            delay = response.IsSuccessStatusCode ? (int)Math.Max(1, watch.ElapsedMilliseconds) : -1;
        }
        catch (Exception ex)
        {
            Common.Logging.SaveLog("StatusBarViewModel.TestServerAvailability", ex);
            delay = -1;
        }
        if (CoreManager.Instance.RunningProfile is { } running)
        {
            await ProfileExManager.Instance.SetTestDelay(running, delay);
        }
        RunningInfoDisplay = delay > 0 ? $"{delay} ms, none" : $"{ResUI.OperationFailed}, none";
        AvailabilityTested.Publish(delay);
    }
}

// Stand-in for the outside library ServiceLib: its main window view model.
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;

namespace ServiceLib.ViewModels;

/// <summary>The window's main model: the server list, the core's restart and the window-level commands.</summary>
public sealed class MainWindowViewModel : MyReactiveObject
{
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    private bool _blReloadEnabled = true;

    public MainWindowViewModel()
    {
        ProfilesViewModel = new ProfilesViewModel();
        ProfilesViewModel.ReloadRequested.Listen(signal => _ = Reload());
        StatusBarViewModel.Instance.ReloadRequested.Listen(signal =>
        {
            if (CoreManager.Instance.IsRunning)
            {
                _ = Reload();
            }
        });
        _ = StatusBarViewModel.Instance.RefreshRunningServer();

        OptionSettingCmd = Dialog("Options");
        RoutingSettingCmd = Dialog("Routing settings");
        DNSSettingCmd = Dialog("DNS settings");
        SubSettingCmd = Dialog("Subscription settings");
        FullConfigTemplateCmd = Dialog("Full config template");
        GlobalHotkeySettingCmd = Dialog("Global hotkeys");
        OpenTheFileLocationCmd = ReactiveCommand.Create(() => { ProcUtils.ProcessStart(Utils.IsWindows() ? "explorer" : Utils.IsMacOS() ? "open" : "xdg-open", $"\"{Utils.GetConfigPath()}\""); });
        ClearServerStatisticsCmd = ReactiveCommand.CreateFromTask(ClearServerStatisticsAsync);
        AddServerViaClipboardCmd = ReactiveCommand.CreateFromTask(AddServerViaClipboardAsync);
        // This stub only posts a notice. In ServiceLib, this command scans the screen for a QR
        // code and imports the server it holds.
        AddServerViaScanCmd = ReactiveCommand.Create(() => OperatingSystemPart("Screen QR scan"));
        RegionalPresetDefaultCmd = ReactiveCommand.CreateFromTask(() => ApplyRegionalPresetAsync("bypass-lan"));
        RegionalPresetRussiaCmd = ReactiveCommand.CreateFromTask(() => ApplyRegionalPresetAsync("russia"));
        RegionalPresetIranCmd = ReactiveCommand.CreateFromTask(() => ApplyRegionalPresetAsync("iran"));
        // This stub only posts a notice. In ServiceLib, this command restarts the program with
        // administrator rights.
        RebootAsAdminCmd = ReactiveCommand.Create(() => OperatingSystemPart("Run as administrator"));
    }

    public ProfilesViewModel ProfilesViewModel { get; }

    public ReactiveCommand<RxVoid, RxVoid> OptionSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RoutingSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> DNSSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> SubSettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> FullConfigTemplateCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> GlobalHotkeySettingCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> OpenTheFileLocationCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> ClearServerStatisticsCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> AddServerViaClipboardCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> AddServerViaScanCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RegionalPresetDefaultCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RegionalPresetRussiaCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RegionalPresetIranCmd { get; }
    public ReactiveCommand<RxVoid, RxVoid> RebootAsAdminCmd { get; }

    /// <summary>Reads the clipboard text; the window hands it in.</summary>
    public Func<Task<string?>>? ClipboardReader { get; set; }

    /// <summary>Imports share links into the group the window keeps for servers the user adds; the window hands it in.</summary>
    public Func<string, Task<int>>? LinkImporter { get; set; }

    public bool BlReloadEnabled
    {
        get => _blReloadEnabled;
        private set => this.RaiseAndSetIfChanged(ref _blReloadEnabled, value);
    }

    /// <summary>Restarts the core for the selected server, one restart at a time.</summary>
    public async Task Reload()
    {
        await _reloadGate.WaitAsync();
        BlReloadEnabled = false;
        try
        {
            var server = await ConfigHandler.GetDefaultServer(_config);
            await CoreManager.Instance.LoadCore(server);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("MainWindowViewModel.Reload", ex);
        }
        finally
        {
            await StatusBarViewModel.Instance.RefreshRunningServer();
            BlReloadEnabled = true;
            _reloadGate.Release();
        }
    }

    private static ReactiveCommand<RxVoid, RxVoid> Dialog(string name) => ReactiveCommand.Create(() => LibraryDialogs.Show(name));

    /// <summary>Stand-in for operating system parts this program cannot reach here: records the request and says so.</summary>
    private static void OperatingSystemPart(string name)
    {
        NoticeManager.Instance.Enqueue($"{name}: not available on this system.");
    }

    /// <summary>Forgets every server's measured delay.</summary>
    private async Task ClearServerStatisticsAsync()
    {
        await SQLiteHelper.Instance.ExecuteAsync($"DELETE FROM {nameof(ProfileExItem)}");
        await ProfilesViewModel.RefreshServers();
        NoticeManager.Instance.Enqueue("Server statistics cleared");
    }

    /// <summary>Imports the share links on the clipboard through the window's importer.</summary>
    private async Task AddServerViaClipboardAsync()
    {
        var text = ClipboardReader is null ? null : await ClipboardReader();
        var count = string.IsNullOrWhiteSpace(text) || LinkImporter is null ? 0 : await LinkImporter(text);
        NoticeManager.Instance.Enqueue(count > 0 ? $"Imported {count} servers from the clipboard" : Resx.ResUI.OperationFailed);
    }

    /// <summary>A regional preset picks the routing that sends that region's sites direct.</summary>
    private async Task ApplyRegionalPresetAsync(string routingId)
    {
        StatusBarViewModel.Instance.SelectedRouting = CoreConfigHandler.RoutingItems.First(r => r.Id == routingId);
        await ConfigHandler.SaveConfig(_config);
        NoticeManager.Instance.Enqueue($"Routing: {StatusBarViewModel.Instance.SelectedRouting.Remarks}");
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Policy;
using Obvora.Core.Promo;
using Obvora.Core.Update;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>The main window: creates the program's view models and joins the pages, the connection control, notices and promos.</summary>
public partial class MainWindow : Window
{
    private const int ForcedUpdateSeconds = 10;
    private static readonly Dictionary<string, string> SettingsDialogs = new()
    {
        ["checkupdate"] = SR.UpdateCore, ["backup"] = SR.Backup, ["uwp"] = ServiceLib.Resx.ResUI.TbSettingsSetUWP,
    };

    private bool _launchPromoTried;
    private bool _exiting;
    private TrayIcon? _tray;
    private readonly AutoSwitchService _autoSwitch;

    public MainWindowViewModel Main { get; }

    public HomeViewModel Home { get; }

    public PremiumViewModel Premium { get; }

    public SettingsViewModel Settings { get; }

    public MainWindow()
    {
        InitializeComponent();
        var log = new MsgViewModel();
        Main = new MainWindowViewModel { ClipboardReader = () => AvaUtils.GetClipboardData(this), LinkImporter = AddNodeLinksAsync };
        Home = new HomeViewModel(Main);
        Premium = new PremiumViewModel();
        Settings = new SettingsViewModel(Main, Home);
        _autoSwitch = new AutoSwitchService(Main);
        bdConnection.DataContext = Home;

        tabHome.Content = new HomeView { ViewModel = Home };
        var servers = new ServersView(Main.ProfilesViewModel);
        servers.AddNodeLinksRequested += AddNodeLinksAsync;
        servers.RefreshGroupRequested += RefreshGroupAsync;
        servers.AddManualNodeRequested += type =>
        {
            LibraryDialogs.Show($"{SR.AddNode} ({type})");
            return Task.CompletedTask;
        };
        tabServers.Content = servers;
        tabPremium.Content = new PremiumView { ViewModel = Premium };
        var settings = new SettingsView { ViewModel = Settings };
        settings.AttachLog(log);
        tabSettings.Content = settings;
        Listen(Settings.DialogRequested, name => LibraryDialogs.Show(SettingsDialogs.GetValueOrDefault(name, name)));
        tabPages.SelectionChanged += (_, e) =>
        {
            if (e.Source != tabPages)
            {
                return;
            }
            if (tabPages.SelectedItem == tabPremium)
            {
                Premium.OnPageShown();
            }
            else if (e.RemovedItems.Contains(tabPremium))
            {
                Premium.OnPageHidden();
            }
        };
        Closing += (_, e) =>
        {
            // With hide-to-tray on, closing the window only hides it; the tray icon brings it back or exits.
            if (!_exiting && AppManager.Instance.Config.UiItem.Hide2TrayWhenClose && ShowTrayIcon())
            {
                e.Cancel = true;
                Hide();
            }
        };
        Closed += (_, _) => Premium.Cancel();

        btnConnect.Click += async (_, _) => await ConnectAsync();
        Listen(Home.ShowServersRequested, _ => tabPages.SelectedItem = tabServers);
        Listen(Home.OpenPremiumRequested, _ => tabPages.SelectedItem = tabPremium);
        Listen(Home.ForcedUpdateReady, plan => _ = ForcedUpdateAsync(plan));
        PromoCards.PremiumRequested += source => Dispatcher.UIThread.Post(() =>
        {
            PromoStats.Instance.Count(PromoStats.PremiumOpen, source);
            tabPages.SelectedItem = tabPremium;
        });
        NoticeManager.Instance.Enqueued += message => Dispatcher.UIThread.Post(() => ShowNotice(message));
        AppEvents.AppExitRequested.Listen(_ => Dispatcher.UIThread.Post(() =>
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown()));
        Opened += async (_, _) => await TryLaunchPromoAsync();
    }

    /// <summary>Shows the tray icon that shows the window again or exits; false only without a desktop lifetime.</summary>
    private bool ShowTrayIcon()
    {
        if (Application.Current is not { ApplicationLifetime: IClassicDesktopStyleApplicationLifetime desktop } app)
        {
            return false;
        }
        if (_tray is null)
        {
            var show = new NativeMenuItem(SR.AppMenu);
            show.Click += (_, _) => RestoreFromTray();
            var exit = new NativeMenuItem(ServiceLib.Resx.ResUI.menuExit);
            exit.Click += (_, _) =>
            {
                _exiting = true;
                desktop.Shutdown();
            };
            _tray = new TrayIcon { Icon = Icon, ToolTipText = SR.AppMenu, Menu = new NativeMenu { Items = { show, exit } } };
            _tray.Clicked += (_, _) => RestoreFromTray();
            TrayIcon.SetIcons(app, new TrayIcons { _tray });
        }
        _tray.IsVisible = true;
        return true;
    }

    private void RestoreFromTray()
    {
        Show();
        Activate();
    }

    /// <summary>The connection button: a user who is not entitled first sees the connect promo for the policy's wait.</summary>
    public async Task ConnectAsync()
    {
        if (!Home.IsConnected && !EntitlementStore.IsEntitled())
        {
            var policy = FreeUserPolicyService.Instance;
            await promoInterstitial.ShowAndWaitAsync(PromoPolicy.TriggerConnect, policy.Current.GateSeconds(policy.InstallAgeDays));
        }
        await Home.ToggleConnectCmd.Execute();
    }

    /// <summary>Imports pasted links into the user's own group and shows that group; returns how many were imported.</summary>
    public async Task<int> AddNodeLinksAsync(string links)
    {
        var profiles = Main.ProfilesViewModel;
        await profiles.RefreshSubscriptions();
        if (UserGroup(profiles) is null)
        {
            await ConfigHandler.AddSubItem(AppManager.Instance.Config, new() { Remarks = SR.Servers });
            await profiles.RefreshSubscriptions();
        }
        var group = UserGroup(profiles)!;
        var imported = await ConfigHandler.AddBatchServers(AppManager.Instance.Config, links, group.Id, false);
        profiles.SelectedSub = group;
        await profiles.RefreshServers();
        return imported;
    }

    /// <summary>The selected group, else the first, that no refresh replaces.</summary>
    private static SubItem? UserGroup(ProfilesViewModel profiles) =>
        profiles.SelectedSub is { } selected && !ProfileAccessPolicy.IsManagedSubscription(selected.Id)
            ? selected
            : profiles.SubItems.FirstOrDefault(s => !ProfileAccessPolicy.IsManagedSubscription(s.Id));

    private async Task RefreshGroupAsync()
    {
        if (Main.ProfilesViewModel.SelectedSub?.Id == ProfileAccessPolicy.FreeSubId)
        {
            await Home.RefreshFreeServersAsync(true);
        }
        else
        {
            await Main.ProfilesViewModel.RefreshServers();
        }
    }

    private async Task TryLaunchPromoAsync()
    {
        if (_launchPromoTried)
        {
            return;
        }
        _launchPromoTried = true;
        try
        {
            await PromoService.Instance.FirstRefresh;
            await promoInterstitial.TryShowAsync(PromoPolicy.TriggerLaunch);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("MainWindow.LaunchPromo", ex);
        }
    }

    /// <summary>A forced update is already downloaded: the user is told, and after the countdown it is applied.</summary>
    private async Task ForcedUpdateAsync(DesktopUpdateInfo plan)
    {
        txtForcedTitle.Text = string.Format(SR.ForcedUpdateTitle, plan.VersionName);
        bdForcedUpdate.IsVisible = true;
        for (var left = ForcedUpdateSeconds; left > 0; left--)
        {
            txtForcedText.Text = string.Format(SR.ForcedUpdateText, plan.VersionName, left);
            await Task.Delay(1000);
        }
        await Home.ApplyUpdateCmd.Execute();
        bdForcedUpdate.IsVisible = false;
    }

    private void ShowNotice(string message)
    {
        var notice = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(14, 10),
            Child = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        };
        pnlNotices.Children.Add(notice);
        while (pnlNotices.Children.Count > 4)
        {
            pnlNotices.Children.RemoveAt(0);
        }
        DispatcherTimer.RunOnce(() => pnlNotices.Children.Remove(notice), TimeSpan.FromSeconds(5));
    }

    private static void Listen<T>(EventChannel<T> channel, Action<T> onNext) =>
        channel.Listen(value => Dispatcher.UIThread.Post(() => onNext(value)));
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Obvora.Core.Entitlement;
using Obvora.Core.Policy;
using Obvora.Core.Promo;
using Obvora.Core.Update;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using ServiceLib.Common;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;
using v2rayN.Desktop.ViewModels;

namespace v2rayN.Desktop.Views;

/// <summary>The main window: creates the program's view models and joins the pages, the connection control, notices and promos.</summary>
public partial class MainWindow : Window
{
    private const int ForcedUpdateSeconds = 10;
    private bool _launchPromoTried;

    public MainWindowViewModel Main { get; }

    public HomeViewModel Home { get; }

    public MainWindow()
    {
        InitializeComponent();
        Main = new MainWindowViewModel();
        Home = new HomeViewModel(Main);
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

        btnConnect.Click += async (_, _) => await ConnectAsync();
        Listen(Home.ShowServersRequested, _ => tabPages.SelectedItem = tabServers);
        Listen(Home.OpenPremiumRequested, _ => tabPages.SelectedItem = tabPremium);
        Listen(Home.ForcedUpdateReady, plan => _ = ForcedUpdateAsync(plan));
        PromoCards.PremiumRequested += _ => Dispatcher.UIThread.Post(() => tabPages.SelectedItem = tabPremium);
        NoticeManager.Instance.Enqueued += message => Dispatcher.UIThread.Post(() => ShowNotice(message));
        AppEvents.AppExitRequested.AsObservable().Subscribe(new Listener<RxVoid>(_ => Dispatcher.UIThread.Post(() =>
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown())));
        Opened += async (_, _) => await TryLaunchPromoAsync();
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

    /// <summary>Imports pasted links into the selected group and refreshes the list; returns how many were imported.</summary>
    public async Task<int> AddNodeLinksAsync(string links)
    {
        var profiles = Main.ProfilesViewModel;
        await profiles.RefreshSubscriptions();
        if (profiles.SelectedSub is null)
        {
            await ConfigHandler.AddSubItem(AppManager.Instance.Config, new() { Remarks = SR.Servers });
            await profiles.RefreshSubscriptions();
        }
        var imported = await ConfigHandler.AddBatchServers(AppManager.Instance.Config, links, profiles.SelectedSub!.Id, false);
        await profiles.RefreshServers();
        return imported;
    }

    private async Task RefreshGroupAsync()
    {
        if (Main.ProfilesViewModel.SelectedSub?.Id == Obvora.Core.Nodes.ProfileAccessPolicy.FreeSubId)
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
        channel.AsObservable().Subscribe(new Listener<T>(value => Dispatcher.UIThread.Post(() => onNext(value))));

    private sealed class Listener<T>(Action<T> onNext) : IObserver<T>
    {
        public void OnNext(T value) => onNext(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}

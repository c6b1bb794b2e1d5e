using ReactiveUI;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;

namespace ServiceLib.ViewModels;

/// <summary>The window's main model: the server list and the core's restart.</summary>
public sealed class MainWindowViewModel : MyReactiveObject
{
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    private bool _blReloadEnabled = true;

    public MainWindowViewModel()
    {
        ProfilesViewModel = new ProfilesViewModel();
        ProfilesViewModel.ReloadRequested.AsObservable().Subscribe(new Listener(() => _ = Reload()));
        StatusBarViewModel.Instance.ReloadRequested.AsObservable().Subscribe(new Listener(() =>
        {
            if (CoreManager.Instance.IsRunning)
            {
                _ = Reload();
            }
        }));
        StatusBarViewModel.Instance.RefreshRunningServer();
    }

    public ProfilesViewModel ProfilesViewModel { get; }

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
            StatusBarViewModel.Instance.RefreshRunningServer();
            BlReloadEnabled = true;
            _reloadGate.Release();
        }
    }

    private sealed class Listener(Action onNext) : IObserver<ReactiveUI.Primitives.RxVoid>
    {
        public void OnNext(ReactiveUI.Primitives.RxVoid value) => onNext();
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}

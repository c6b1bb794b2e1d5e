using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Events;
using ServiceLib.Handler;

namespace ServiceLib.ViewModels;

/// <summary>The servers of the selected group.</summary>
public sealed class ProfilesViewModel : MyReactiveObject
{
    /// <summary>The selected server changed while the core runs: the main model restarts it.</summary>
    public EventChannel<RxVoid> ReloadRequested { get; } = new();

    /// <summary>Selects a server; a server the access hooks refuse is not selected and the user is told why.</summary>
    public async Task<bool> SetDefaultServer(string? indexId)
    {
        if (await ConfigHandler.SetDefaultServerIndex(_config, indexId) != 0)
        {
            Manager.NoticeManager.Instance.Enqueue(ProfileAccessHooks.DeniedMessage);
            return false;
        }
        if (Manager.CoreManager.Instance.IsRunning)
        {
            ReloadRequested.Publish(default);
        }
        return true;
    }
}

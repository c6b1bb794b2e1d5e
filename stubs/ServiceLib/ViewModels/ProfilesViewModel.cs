// Stand-in for the outside library ServiceLib: its server list view model.
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Base;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.Entities;

namespace ServiceLib.ViewModels;

/// <summary>The groups (subscriptions) and the servers of the selected group.</summary>
public sealed class ProfilesViewModel : MyReactiveObject
{
    private SubItem? _selectedSub;

    /// <summary>A server was chosen while the core runs: the main model restarts it.</summary>
    public EventChannel<RxVoid> ReloadRequested { get; } = new();

    public BulkObservableCollection<SubItem> SubItems { get; } = [];

    public BulkObservableCollection<ProfileItemModel> ProfileItems { get; } = [];

    public SubItem? SelectedSub
    {
        get => _selectedSub;
        set
        {
            if (value is null || value.Id == _selectedSub?.Id)
            {
                return;
            }
            this.RaiseAndSetIfChanged(ref _selectedSub, value);
            _config.SubIndexId = value.Id;
            _ = ConfigHandler.SaveConfig(_config);
            _ = RefreshServers();
        }
    }

    /// <summary>Reloads the groups and keeps the selected one, else selects the first.</summary>
    public async Task RefreshSubscriptions()
    {
        var subs = await AppManager.Instance.SubItems();
        SubItems.ReplaceRange(subs);
        _selectedSub = subs.FirstOrDefault(s => s.Id == _config.SubIndexId) ?? subs.FirstOrDefault();
        this.RaisePropertyChanged(nameof(SelectedSub));
        if (_selectedSub is not null && _config.SubIndexId != _selectedSub.Id)
        {
            _config.SubIndexId = _selectedSub.Id;
            await ConfigHandler.SaveConfig(_config);
        }
    }

    /// <summary>Reloads the servers of the selected group with their delays.</summary>
    public async Task RefreshServers()
    {
        var profiles = _selectedSub is null ? [] : await AppManager.Instance.ProfileItems(_selectedSub.Id) ?? [];
        var delays = (await ProfileExManager.Instance.GetProfileExs()).ToDictionary(e => e.IndexId, e => e.Delay);
        ProfileItems.ReplaceRange(profiles.Select(p =>
        {
            var model = new ProfileItemModel { Delay = delays.GetValueOrDefault(p.IndexId), IsActive = p.IndexId == _config.IndexId };
            foreach (var property in typeof(ProfileItem).GetProperties())
            {
                property.SetValue(model, property.GetValue(p));
            }
            return model;
        }));
    }

    /// <summary>Selects a server; a server the access hooks refuse is not selected and the user is told why.</summary>
    public async Task<bool> SetDefaultServer(string? indexId)
    {
        if (await ConfigHandler.SetDefaultServerIndex(_config, indexId) != 0)
        {
            NoticeManager.Instance.Enqueue(ProfileAccessHooks.DeniedMessage);
            return false;
        }
        foreach (var item in ProfileItems)
        {
            item.IsActive = item.IndexId == indexId;
        }
        await StatusBarViewModel.Instance.RefreshRunningServer();
        return true;
    }
}

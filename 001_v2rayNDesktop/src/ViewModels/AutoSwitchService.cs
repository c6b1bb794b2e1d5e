using Avalonia.Threading;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Storage;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.ViewModels;

/// <summary>
/// Auto-switch on failure: for an entitled user, when the running server fails its availability
/// test, the next server the selection policy ranks is tried, and the original one is restored
/// when none works.
/// </summary>
public sealed class AutoSwitchService
{
    private const string EnabledKey = "auto_switch_enabled";

    private readonly MainWindowViewModel _main;
    private readonly Dictionary<string, ServerSelectionPolicy.FailureInfo> _failures = [];
    private static bool _switching;

    /// <summary>Off unless the user turned it on.</summary>
    public static bool Enabled
    {
        get => CoreStore.Instance.Get(EnabledKey) == "1";
        set => CoreStore.Instance.Set(EnabledKey, value ? "1" : null);
    }

    public AutoSwitchService(MainWindowViewModel main)
    {
        _main = main;
        // The server is taken when the test reports, before any restart can change what runs.
        StatusBarViewModel.Instance.AvailabilityTested.Listen(delay =>
        {
            var tested = CoreManager.Instance.RunningProfile;
            Dispatcher.UIThread.Post(async () => await OnTestedAsync(delay, tested));
        });
    }

    private async Task OnTestedAsync(int delay, ProfileItem? original)
    {
        if (delay > 0 || _switching || !Enabled || !EntitlementStore.IsEntitled() || original is null)
        {
            return;
        }
        _switching = true;
        try
        {
            var status = StatusBarViewModel.Instance;
            var tried = new HashSet<string>();
            var failed = original;
            while (true)
            {
                RecordFailure(failed.IndexId);
                tried.Add(failed.IndexId);
                var profiles = await AppManager.Instance.ProfileItems(original.Subid) ?? [];
                var candidates = profiles.Where(p => !p.ConfigType.IsComplexType() && ProfileAccessHooks.IsAllowed(p)).ToList();
                var delays = (await ProfileExManager.Instance.GetProfileExs()).ToDictionary(e => e.IndexId, e => e.Delay);
                var next = ServerSelectionPolicy.NextAvailableServer(
                    candidates.Select(p => p.IndexId).ToList(), tried,
                    id => delays.TryGetValue(id, out var d) ? d : null,
                    id => _failures.GetValueOrDefault(id),
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (next is null)
                {
                    await _main.ProfilesViewModel.SetDefaultServer(original.IndexId);
                    await _main.Reload();
                    NoticeManager.Instance.Enqueue(SR.AutoSwitchNoMore);
                    return;
                }

                var server = candidates.First(p => p.IndexId == next);
                NoticeManager.Instance.Enqueue(string.Format(SR.AutoSwitchTrying, ProfileAccessPolicy.DisplayRemarks(server)));
                await _main.ProfilesViewModel.SetDefaultServer(next);
                await _main.Reload();
                var tested = new TaskCompletionSource<int>();
                using (status.AvailabilityTested.Listen(d => tested.TrySetResult(d)))
                {
                    await status.TestServerAvailability();
                    if (await tested.Task > 0)
                    {
                        return;
                    }
                }
                failed = server;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AutoSwitchService", ex);
        }
        finally
        {
            _switching = false;
        }
    }

    private void RecordFailure(string indexId)
    {
        var count = _failures.GetValueOrDefault(indexId)?.FailureCount ?? 0;
        _failures[indexId] = new ServerSelectionPolicy.FailureInfo(count + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
}

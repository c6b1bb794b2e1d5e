// Stand-in for the outside library ServiceLib: its settings and stored servers manager.
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>The program's settings and the stored servers and subscriptions.</summary>
public sealed class AppManager
{
    private static readonly Lazy<AppManager> _instance = new(() => new AppManager());
    public static AppManager Instance => _instance.Value;

    public Config Config { get; } = ConfigHandler.LoadConfig();

    /// <summary>The servers of one subscription in their order, or every server when subid is empty.</summary>
    public async Task<List<ProfileItem>?> ProfileItems(string? subid)
    {
        var query = SQLiteHelper.Instance.TableAsync<ProfileItem>();
        if (!string.IsNullOrEmpty(subid))
        {
            query = query.Where(p => p.Subid == subid);
        }
        return (await query.ToListAsync()).OrderBy(p => p.Sort).ToList();
    }

    public async Task<ProfileItem?> GetProfileItem(string? indexId)
    {
        if (string.IsNullOrEmpty(indexId))
        {
            return null;
        }
        return await SQLiteHelper.Instance.TableAsync<ProfileItem>().FirstOrDefaultAsync(p => p.IndexId == indexId);
    }

    public async Task<List<SubItem>> SubItems()
    {
        return (await SQLiteHelper.Instance.TableAsync<SubItem>().ToListAsync()).OrderBy(s => s.Sort).ToList();
    }

    public async Task<SubItem?> GetSubItem(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }
        return await SQLiteHelper.Instance.TableAsync<SubItem>().FirstOrDefaultAsync(s => s.Id == id);
    }

    /// <summary>Starts the upgrade tool through <paramref name="startUpgrade"/> and, once it runs, asks the program to exit so it can replace the files.</summary>
    public Task<bool> UpgradeAppAsync(Func<int?> startUpgrade)
    {
        var pid = startUpgrade();
        if (pid is not > 0)
        {
            return Task.FromResult(false);
        }
        Events.AppEvents.AppExitRequested.Publish(default);
        return Task.FromResult(true);
    }
}

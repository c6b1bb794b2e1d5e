// Stand-in for the outside library ServiceLib: its store of server measurements.
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>What is measured of each server.</summary>
public sealed class ProfileExManager
{
    private static readonly Lazy<ProfileExManager> _instance = new(() => new ProfileExManager());
    public static ProfileExManager Instance => _instance.Value;

    public async Task<List<ProfileExItem>> GetProfileExs()
    {
        return await SQLiteHelper.Instance.TableAsync<ProfileExItem>().ToListAsync();
    }

    /// <summary>Stores a measured delay; a server the access hooks do not let be tested keeps no delay.</summary>
    public async Task SetTestDelay(ProfileItem profile, int delay)
    {
        if (!ProfileAccessHooks.CanTest(profile))
        {
            return;
        }
        await SQLiteHelper.Instance.ReplaceAsync(new ProfileExItem { IndexId = profile.IndexId, Delay = delay });
    }
}

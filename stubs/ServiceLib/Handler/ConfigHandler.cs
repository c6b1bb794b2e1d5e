// Stand-in for the outside library ServiceLib: its settings and server import handler.
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Handler.Fmt;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

public static class ConfigHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly SemaphoreSlim SaveGate = new(1, 1);

    public static Config LoadConfig()
    {
        try
        {
            var path = Utils.GetConfigPath(Global.ConfigFileName);
            if (File.Exists(path))
            {
                var config = JsonSerializer.Deserialize<Config>(File.ReadAllText(path));
                if (config is not null)
                {
                    if (config.Inbound.Count == 0)
                    {
                        config.Inbound.Add(new InItem());
                    }
                    return config;
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ConfigHandler.LoadConfig", ex);
        }
        return new Config();
    }

    public static async Task<int> SaveConfig(Config config)
    {
        await SaveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var path = Utils.GetConfigPath(Global.ConfigFileName);
            await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(config, JsonOptions)).ConfigureAwait(false);
            File.Move(path + ".tmp", path, true);
            return 0;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ConfigHandler.SaveConfig", ex);
            return -1;
        }
        finally
        {
            SaveGate.Release();
        }
    }

    /// <summary>
    /// Imports every valid share link of <paramref name="strData"/> into subscription <paramref name="subid"/>.
    /// With <paramref name="isSub"/> the new servers replace the subscription's previous ones (only when at least one link is valid).
    /// Returns the number imported.
    /// </summary>
    public static async Task<int> AddBatchServers(Config config, string strData, string subid, bool isSub)
    {
        var profiles = new List<ProfileItem>();
        foreach (var line in (strData ?? "").Split('\n'))
        {
            var candidate = line.Trim();
            if (candidate.Length == 0)
            {
                continue;
            }
            var profile = FmtHandler.ResolveConfig(candidate, out _);
            if (profile is null || !profile.IsValid())
            {
                continue;
            }
            profile.Subid = subid;
            profile.IsSub = isSub;
            profiles.Add(profile);
        }
        if (profiles.Count == 0)
        {
            return 0;
        }

        var existing = await AppManager.Instance.ProfileItems(subid) ?? [];
        var active = isSub ? existing.FirstOrDefault(p => p.IndexId == config.IndexId) : null;
        var sort = 0;
        if (isSub)
        {
            foreach (var old in existing)
            {
                await SQLiteHelper.Instance.DeleteAsync(old);
            }
        }
        else
        {
            sort = existing.Count == 0 ? 0 : existing.Max(p => p.Sort) + 1;
        }
        foreach (var profile in profiles)
        {
            profile.IndexId = Utils.GetGuid();
            profile.Sort = sort++;
        }
        await SQLiteHelper.Instance.InsertAllAsync(profiles);
        // The selection stays on the re-imported copy of the same server.
        var kept = active is null ? null
            : profiles.FirstOrDefault(p => p.Address == active.Address && p.Port == active.Port && p.Remarks == active.Remarks);
        if (kept is not null)
        {
            config.IndexId = kept.IndexId;
            await SaveConfig(config);
        }
        return profiles.Count;
    }

    public static async Task<int> AddSubItem(Config config, SubItem subItem)
    {
        if (string.IsNullOrEmpty(subItem.Id))
        {
            subItem.Id = Utils.GetGuid();
        }
        await SQLiteHelper.Instance.ReplaceAsync(subItem);
        return 0;
    }

    /// <summary>Makes a server the selected one, when the access hooks allow it.</summary>
    public static async Task<int> SetDefaultServerIndex(Config config, string? indexId)
    {
        var profile = await AppManager.Instance.GetProfileItem(indexId);
        if (profile is null || !ProfileAccessHooks.IsAllowed(profile))
        {
            return -1;
        }
        config.IndexId = profile.IndexId;
        return await SaveConfig(config);
    }

    /// <summary>The selected server; when there is none or it may not be used, the first server the access hooks allow becomes selected.</summary>
    public static async Task<ProfileItem?> GetDefaultServer(Config config)
    {
        var selected = await AppManager.Instance.GetProfileItem(config.IndexId);
        if (selected is not null && ProfileAccessHooks.IsAllowed(selected))
        {
            return selected;
        }
        var profiles = await AppManager.Instance.ProfileItems(config.SubIndexId) ?? [];
        if (profiles.Count == 0 && config.SubIndexId.IsNotEmpty())
        {
            profiles = await AppManager.Instance.ProfileItems("") ?? [];
        }
        var first = profiles.FirstOrDefault(ProfileAccessHooks.IsAllowed);
        if (first is null)
        {
            return null;
        }
        config.IndexId = first.IndexId;
        await SaveConfig(config);
        return first;
    }
}

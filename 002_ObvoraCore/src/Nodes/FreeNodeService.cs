/*
 * Keeps the managed free-server subscription filled from a remote config file, and merges in
 * premium nodes from a local verified cache for entitled users. RefreshAsync makes sure the
 * subscription row exists, then fetches, decrypts and sanitizes the file. It strips protected
 * lines from that file, appends the cache content, imports the result and records a premium
 * content hash and refresh timestamps in CoreStore. ReapplyPremiumNodesAsync later compares that
 * stored hash with the current cache and swaps only the protected rows. Both passes share one
 * semaphore, so they never run at the same time, and ShouldRefreshOnLaunch uses the stored date
 * and the frequency setting to decide whether a launch should refresh.
 */
using System.Linq;
using System.Text.Json;
using Obvora.Core.Config;
using Obvora.Core.Crypto;
using Obvora.Core.Storage;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Helper;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace Obvora.Core.Nodes;

using Config = ServiceLib.Models.Configs.Config;

public enum FreeNodeRefreshStatus
{
    Imported,
    RequiresLogin,
    Empty,
    Failed,
}

/// <summary>
/// Counts are zero for every status except Imported, and PremiumCount is the number of non-blank
/// cache lines appended, not a count confirmed by the import.
/// </summary>
public readonly record struct FreeNodeRefreshResult(FreeNodeRefreshStatus Status, int ImportedCount, int PremiumCount);

public sealed class FreeNodeService
{
    /// <summary>
    /// Created on first access, and Lazy makes that creation thread-safe.
    /// </summary>
    public static FreeNodeService Instance => _instance.Value;
    private static readonly Lazy<FreeNodeService> _instance = new(() => new FreeNodeService());

    private const string FreeSubId = ProfileAccessPolicy.FreeSubId;
    private const string LastRefreshKey = "free_nodes_last_refresh_ms";
    /// <summary>
    /// Holds the local calendar date of the last successful refresh, which the Day frequency
    /// compares against; LastRefreshKey holds the UTC time in milliseconds.
    /// </summary>
    private const string LastRefreshDateKey = "free_nodes_last_refresh_date";
    /// <summary>
    /// SHA-256 of the premium content last written into the subscription, or null when none was
    /// applied, which lets the reapply pass detect a changed cache.
    /// </summary>
    private const string AppliedPremiumHashKey = "premium_nodes_applied_hash";
    public const string FrequencyKey = "update_frequency";
    public const string FrequencyEach = "Each";
    public const string FrequencyDay = "Day";
    public const string FrequencyManual = "Manual";

    public bool IsRefreshing { get; private set; }

    public static string LanguageOf(Config config) => ManagedConfigFiles.NormalizeLanguage(config.UiItem.CurrentLanguage);

    public static bool IsChinese(Config config) => LanguageOf(config) == "zh";

    public static string Frequency
    {
        get
        {
            var f = CoreStore.Instance.Get(FrequencyKey);
            // Any stored value other than Each or Day, including a missing one, reads as Manual.
            return f is FrequencyEach or FrequencyDay ? f : FrequencyManual;
        }
        set => CoreStore.Instance.Set(FrequencyKey, value);
    }

    /// Refresh when no server is accessible, or when the update frequency calls for it.
    public static bool ShouldRefreshOnLaunch(bool hasAccessibleServers)
    {
        // With no usable server the launch always refreshes, whatever the frequency.
        if (!hasAccessibleServers)
            return true;
        // Day refreshes once per local calendar day: a stored date from an earlier day, or no
        // stored date, differs from today's yyyy-MM-dd string and triggers it.
        return Frequency switch
        {
            FrequencyEach => true,
            FrequencyDay => CoreStore.Instance.Get(LastRefreshDateKey) != DateTime.Now.ToString("yyyy-MM-dd"),
            _ => false,
        };
    }

    private readonly SemaphoreSlim _gate = new(1, 1);

    /// One guarded pass; a call made while another pass is running returns Failed at once.
    public async Task<FreeNodeRefreshResult> RefreshAsync(Config config, bool force, CancellationToken ct = default)
    {
        // A zero timeout makes this check non-blocking, so a second concurrent call gets Failed
        // instead of waiting behind the running pass.
        if (!await _gate.WaitAsync(0, ct))
            return new FreeNodeRefreshResult(FreeNodeRefreshStatus.Failed, 0, 0);
        IsRefreshing = true;
        try
        {
            var isChinese = IsChinese(config);
            // Rewritten on every pass, so the subscription row exists, stays enabled with no URL
            // and no auto-update, and its remarks follow the current UI language.
            await EnsureSubscriptionAsync(config, isChinese);
            var fileName = ManagedConfigFiles.ForLanguage(LanguageOf(config), deepLink: false);
            var raw = await SmartConfigFetcher.Instance.FetchAsync(fileName, isChinese, force, ct);
            if (raw.Length == 0)
                return new FreeNodeRefreshResult(FreeNodeRefreshStatus.Failed, 0, 0);

            var decrypted = VpnEncrypt.Decrypt(raw, null);
            var sanitized = RemoteConfigContentPolicy.SanitizeForImport(fileName, decrypted);
            // Malformed lines are dropped by the sanitizer and only their count is logged.
            if (sanitized.DiscardedLineCount > 0)
                Logging.SaveLog($"Obvora: discarded {sanitized.DiscardedLineCount} malformed managed config lines");
            if (sanitized.Content.Trim().Length == 0)
                return new FreeNodeRefreshResult(FreeNodeRefreshStatus.Empty, 0, 0);

            // Premium nodes come from the verified cache, only for entitled users.
            var premium = Entitlement.EntitlementStore.IsEntitled()
                ? Entitlement.PremiumNodeCache.ReadValid() : null;
            var premiumCount = 0;
            // Protected lines from the remote file are removed, so member-only nodes can come only
            // from the verified cache; if nothing else remains the result is Empty, even when
            // cached premium nodes exist.
            var content = string.Join("\n", sanitized.Content.Split('\n')
                .Where(line => !RemoteConfigContentPolicy.IsProtectedConfigUri(line.Trim())));
            if (content.Trim().Length == 0)
                return new FreeNodeRefreshResult(FreeNodeRefreshStatus.Empty, 0, 0);
            if (premium is not null)
            {
                // Counts non-blank cache lines, so three links followed by a trailing newline give
                // 3.
                premiumCount = premium.Content.Split('\n').Count(l => l.Trim().Length > 0);
                content += "\n" + premium.Content;
            }

            var imported = await ConfigHandler.AddBatchServers(config, content, FreeSubId, true);
            // When nothing is imported the result is Empty, and none of the stored keys change.
            if (imported < 1)
                return new FreeNodeRefreshResult(FreeNodeRefreshStatus.Empty, 0, 0);

            // Set only after a successful import, so ReapplyPremiumNodesAsync sees this cache as
            // already applied and skips its delete and re-add.
            CoreStore.Instance.Set(AppliedPremiumHashKey, premium is null ? null : Base64Url.Sha256(premium.Content));
            CoreStore.Instance.Set(LastRefreshKey, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            CoreStore.Instance.Set(LastRefreshDateKey, DateTime.Now.ToString("yyyy-MM-dd"));
            Logging.SaveLog($"Obvora: imported {imported} managed servers ({premiumCount} premium)");
            return new FreeNodeRefreshResult(FreeNodeRefreshStatus.Imported, imported, premiumCount);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown only when this call's own token requested it; every other
            // exception, including cancellation from elsewhere, is logged and reported as Failed.
            Logging.SaveLog("Obvora.FreeNodeService", ex);
            return new FreeNodeRefreshResult(FreeNodeRefreshStatus.Failed, 0, 0);
        }
        finally
        {
            IsRefreshing = false;
            // Released on every exit path, including the early Empty and Failed returns, so the
            // next pass can enter.
            _gate.Release();
        }
    }

    /// <summary>
    /// Replaces the protected rows with the cached premium nodes; a no-op when the applied
    /// hash already matches.
    /// </summary>
    public async Task<int> ReapplyPremiumNodesAsync(Config config)
    {
        // Waits for the gate instead of giving up, so a reapply requested during a refresh runs
        // right after it.
        await _gate.WaitAsync();
        try { return await ReapplyPremiumNodesInternalAsync(config); }
        finally { _gate.Release(); }
    }

    private static async Task<int> ReapplyPremiumNodesInternalAsync(Config config)
    {
        var profiles = await AppManager.Instance.ProfileItems(FreeSubId) ?? new();
        var existing = profiles.Where(ProfileAccessPolicy.IsProtected).ToList();
        var premium = Entitlement.EntitlementStore.IsEntitled()
            ? Entitlement.PremiumNodeCache.ReadValid() : null;
        var desiredHash = premium is null ? null : Base64Url.Sha256(premium.Content);

        // Skips only when the stored hash matches and the rows agree with it: no premium content
        // needs zero protected rows, and premium content needs at least one. A matching hash with
        // its rows deleted therefore still re-applies.
        if (CoreStore.Instance.Get(AppliedPremiumHashKey) == desiredHash &&
            (premium is null ? existing.Count == 0 : existing.Count > 0))
            return 0;

        // Remembered before the delete, so the selected server can be pointed at its re-imported
        // copy.
        var active = existing.FirstOrDefault(p => p.IndexId == config.IndexId);
        foreach (var old in existing)
            await SQLiteHelper.Instance.DeleteAsync(old);

        var count = 0;
        // Premium rows are added only when the free subscription also holds at least one
        // non-protected profile; otherwise the pass ends with the protected rows deleted and
        // returns 0.
        if (premium is not null && profiles.Count > existing.Count)
        {
            var imported = await ConfigHandler.AddBatchServers(config, premium.Content, FreeSubId, false);
            count = Math.Max(0, imported);

            // flag the newly imported protected profiles
            profiles = await AppManager.Instance.ProfileItems(FreeSubId) ?? new();
            // Reloaded because the import wrote new rows; protected rows still lacking IsSub are
            // taken as the ones this import just added.
            var added = profiles.Where(p => ProfileAccessPolicy.IsProtected(p) && !p.IsSub).ToList();
            foreach (var p in added) p.IsSub = true;
            if (added.Count > 0)
                await SQLiteHelper.Instance.UpdateAllAsync(added);

            // keep the "current" node pointing at the same server if it survived
            var mapped = active is null ? null : added.FirstOrDefault(p =>
                p.Address == active.Address && p.Port == active.Port && p.Remarks == active.Remarks);
            // Matching uses address, port and remarks; when no copy matches, config.IndexId is
            // left unchanged.
            if (mapped is not null)
            {
                config.IndexId = mapped.IndexId;
                await ConfigHandler.SaveConfig(config);
            }
        }

        // A zero count stores null, so a later call made while the cache is still present sees a
        // hash mismatch and tries again.
        CoreStore.Instance.Set(AppliedPremiumHashKey, count > 0 ? desiredHash : null);
        return count;
    }

    public async Task HideSourceAsync(Config config)
    {
        try
        {
            _ = SmartConfigFetcher.Instance;
            var sub = await AppManager.Instance.GetSubItem(FreeSubId);
            // Does nothing when there is no subscription or its URL is already empty; otherwise
            // the subscription is saved with its URL cleared, and any error is only logged.
            if (sub is null || string.IsNullOrEmpty(sub.Url))
                return;
            sub.Url = "";
            await ConfigHandler.AddSubItem(config, sub);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Obvora.FreeNodeService.hideSource", ex);
        }
    }

    private static async Task EnsureSubscriptionAsync(Config config, bool isChinese)
    {
        // A missing row is created with the fixed id and sort 0; an existing row keeps its other
        // settings.
        var sub = await AppManager.Instance.GetSubItem(FreeSubId) ?? new() { Id = FreeSubId, Sort = 0 };
        sub.Remarks = isChinese ? "免费节点" : "Free Servers";
        sub.Url = "";
        sub.Enabled = true;
        sub.AutoUpdateInterval = 0;
        await ConfigHandler.AddSubItem(config, sub);
    }
}

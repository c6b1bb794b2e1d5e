using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using Logging = ServiceLib.Common.Logging;
using Obvora.Core.Config;
using Obvora.Core.Entitlement;
using Obvora.Core.Nodes;
using Obvora.Core.Storage;

namespace Obvora.Core.Update;

/// <summary>Discovers the desktop release from the entitlement hosts, downloads and verifies
/// it, and hands it to the upgrade tool.</summary>
public sealed class DesktopUpdateService
{
    private const string InstallIdKey = "standard_update_install_id";

    /// <summary>The cached version document.</summary>
    private const string DocumentKey = "desktop_release_json";

    /// <summary>Time of the last successful fetch, in Unix milliseconds. The document is
    /// refetched once it is older than RefreshInterval; a failed fetch leaves the old timestamp
    /// in place so the next check retries.</summary>
    private const string FetchedAtKey = "desktop_release_fetched_at_ms";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);

    private const string VersionPath = "/v1/desktop/version";

    /// <summary>Anything larger than this is not a version document.</summary>
    private const int MaxDocumentBytes = 64 * 1024;

    /// <summary>Per-read idle timeout: a stalled transfer fails, a slow but moving one does
    /// not.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly string[] LegacyRemoteConfigKeys = ["remote_config_json", "last_remote_check_date"];

    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private Task<bool>? _prefetch;
    private string? _prefetchSha256;

    private static readonly Lazy<DesktopUpdateService> _instance = new(() => new DesktopUpdateService());

    public static DesktopUpdateService Instance => _instance.Value;

    internal Func<IReadOnlyList<string>> BaseUrls { get; set; } = () => ExternalEntitlementApi.Instance.BaseUrls;

    /// <summary>The newest update a check has offered.</summary>
    public DesktopUpdateInfo? Available { get; private set; }

    public event Action<DesktopUpdateInfo>? UpdateAvailable;

    /// <summary>Stable per install, so the rollout bucket does not move.</summary>
    public string InstallId
    {
        get
        {
            var id = CoreStore.Instance.Get(InstallIdKey);
            if (string.IsNullOrWhiteSpace(id))
            {
                id = Guid.NewGuid().ToString("N");
                CoreStore.Instance.Set(InstallIdKey, id);
            }
            return id;
        }
    }

    /// <summary>Parses a document of the form {"version": ...}. An explicit null version is
    /// valid and means no release; an object is valid when it deserializes. Anything else,
    /// including malformed or oversized text, is invalid and yields null.</summary>
    internal static ConfigResponse.DesktopVersion? ParseDocument(string? json, out bool valid)
    {
        valid = false;
        // Length counts UTF-16 chars, not bytes, so the cap is approximate for non-ASCII text.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxDocumentBytes)
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("version", out var version))
                return null;

            if (version.ValueKind == JsonValueKind.Null)
            {
                // An explicit null is a real answer of no release. It is valid, so it gets cached
                // and replaces an older release.
                valid = true;
                return null;
            }

            if (version.ValueKind != JsonValueKind.Object)
                return null;

            var release = JsonSerializer.Deserialize<ConfigResponse.DesktopVersion>(version, ConfigResponse.JsonOptions);
            // A JSON "null" object result leaves valid false, so the cache is not overwritten.
            valid = release != null;
            return release;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Refreshes the cached release document when it is stale or when forced, trying
    /// each base URL in order until one returns a valid document of acceptable size, then returns
    /// the cached document. Cancellation propagates; any other per-host failure is logged and
    /// falls through to the next host.</summary>
    private async Task<ConfigResponse.DesktopVersion?> CurrentReleaseAsync(bool force, CancellationToken ct)
    {
        // Serializes refreshes, so concurrent checks do not fetch the same document twice or
        // interleave cache writes.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Retire the legacy remote-config cache.
            foreach (var key in LegacyRemoteConfigKeys)
            {
                if (CoreStore.Instance.Get(key) != null)
                    CoreStore.Instance.Set(key, null);
            }

            // A timestamp from the future - clock moved back - would hold the window open
            // indefinitely, so it refetches like a cold cache.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var fetchedAt = CoreStore.Instance.GetLong(FetchedAtKey, 0);
            // The cache is refetched when forced, never fetched, stamped in the future, or older
            // than six hours.
            if (force || fetchedAt <= 0 || fetchedAt > now || now - fetchedAt >= (long)RefreshInterval.TotalMilliseconds)
            {
                foreach (var baseUrl in BaseUrls())
                {
                    // One host's outage falls through to the next host; the cached document
                    // survives and is returned below.
                    try
                    {
                        using var response = await Http.GetAsync(
                            baseUrl + VersionPath, HttpCompletionOption.ResponseHeadersRead, ct);
                        if (!response.IsSuccessStatusCode)
                            continue;
                        var length = response.Content.Headers.ContentLength;
                        // A missing Content-Length passes here. The body is then bounded only by
                        // ParseDocument's length check after it is read.
                        if (length is > MaxDocumentBytes)
                            continue;
                        var json = await response.Content.ReadAsStringAsync(ct);
                        // Parsed only to validate. The raw text is what gets cached, and it is
                        // parsed again below.
                        ParseDocument(json, out var valid);
                        if (!valid)
                            continue;
                        CoreStore.Instance.Set(DocumentKey, json);
                        // The timestamp advances only on success, so when every host fails the
                        // next check retries.
                        CoreStore.Instance.Set(FetchedAtKey, now);
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw; // gone caller, not a sick host
                    }
                    catch (Exception err)
                    {
                        Logging.SaveLog($"Obvora.DesktopUpdateService: {new Uri(baseUrl).Host} unavailable ({err.GetType().Name})");
                    }
                }
            }

            // Reads from the cache even after a failed refresh, so the last good document keeps
            // being offered.
            return ParseDocument(CoreStore.Instance.Get(DocumentKey), out _);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>The app-side consumer: fetch the release (cache-respecting), then decide. Null
    /// means no offer - no document, or it does not apply to this install.</summary>
    public async Task<DesktopUpdateInfo?> CheckAsync(ServiceLib.Models.Configs.Config config, bool manual, CancellationToken ct = default)
    {
        return Check(config, await CurrentReleaseAsync(manual, ct), manual);
    }

    /// <summary>Pure decision against an already-fetched document. Records the offer and raises
    /// the event when a new version is offered, manual or not.</summary>
    public DesktopUpdateInfo? Check(ServiceLib.Models.Configs.Config config, ConfigResponse.DesktopVersion? release, bool manual)
    {
        var chinese = FreeNodeService.IsChinese(config);
        var vpnConnected = config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange
                           || config.TunModeItem.EnableTun;
        var update = DesktopUpdatePolicy.Plan(release, ProductInfo.VersionCode, InstallId,
            DesktopUpdatePolicy.RuntimeKey(), chinese, vpnConnected, manual);
        // Fires only when the version code changes, so repeated checks of one offer raise the
        // event once.
        if (update != null && (Available == null || Available.VersionCode != update.VersionCode))
        {
            Available = update;
            UpdateAvailable?.Invoke(update);
        }

        return update;
    }

    /// <summary>Whether the install directory (on macOS the .app bundle's parent) accepts writes,
    /// probed by writing and deleting a temporary file.</summary>
    public static bool CanSelfUpdate
    {
        get
        {
            try
            {
                var baseDirectory = Utils.GetBaseDirectory();
                if (OperatingSystem.IsMacOS())
                {
                    var i = baseDirectory.IndexOf(".app/Contents/MacOS", StringComparison.Ordinal);
                    if (i > 0)
                    {
                        // i + 4 keeps the ".app" suffix. The directory name of that path is the
                        // folder holding the bundle, which is where writes land.
                        baseDirectory = Path.GetDirectoryName(baseDirectory[..(i + 4)]) ?? baseDirectory;
                    }
                }

                var probe = Path.Combine(baseDirectory, $".write-test-{Guid.NewGuid():N}");
                // A real write is used because permission flags alone do not show whether a write
                // will succeed.
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Verified download waiting to be applied.</summary>
    public DesktopUpdateInfo? Ready { get; private set; }
    public event Action<DesktopUpdateInfo>? UpdateReady;

    /// <summary>Downloads the offer in the background. Returns true at once when that file is
    /// already ready, and joins a download that is still running instead of starting a second
    /// one.</summary>
    public Task<bool> PrefetchAsync(DesktopUpdateInfo info)
    {
        lock (this)
        {
            // Compared by digest, so the same verified file is never downloaded again.
            if (Ready?.Sha256 == info.Sha256)
            {
                return Task.FromResult(true);
            }

            var running = _prefetch;
            // Only an unfinished task for the same offer is joined. A finished or failed one, or
            // one for another offer, lets a new download start.
            if (running is { IsCompleted: false } && _prefetchSha256 == info.Sha256)
            {
                return _prefetch!;
            }

            // CancellationToken.None inside: a background prefetch is not tied to any caller.
            _prefetchSha256 = info.Sha256;
            _prefetch = Task.Run(() => DownloadPrefetchAsync(info));
            return _prefetch;
        }
    }

    private async Task<bool> DownloadPrefetchAsync(DesktopUpdateInfo info)
    {
        if (await DownloadAsync(info, null, CancellationToken.None) == null)
        {
            return false;
        }

        lock (this)
        {
            // Set under the same lock PrefetchAsync reads it with, and only for the offer asked
            // for last.
            if (_prefetchSha256 != info.Sha256)
            {
                return false;
            }
            Ready = info;
        }

        // Raised outside the lock so handlers cannot block PrefetchAsync.
        UpdateReady?.Invoke(info);
        return true;
    }

    /// <summary>Downloads the offer into the temp directory and verifies its SHA-256, trying each
    /// mirror in turn. A file already there with the right digest is used as is; other cached
    /// archives are swept. Null when every mirror fails; cancellation propagates.</summary>
    public async Task<string?> DownloadAsync(DesktopUpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        var target = Utils.GetTempPath(info.FileName);
        // Reuses an earlier complete download. A partial or corrupt file fails the digest and is
        // refetched.
        if (File.Exists(target) && await Sha256Async(target, ct) == info.Sha256)
        {
            return target;
        }

        try
        {
            // Only archives matching the name pattern are removed, and the current target is kept
            // so it can be overwritten in place.
            foreach (var stale in Directory.GetFiles(Utils.GetTempPath(), "Obvora-*.zip"))
            {
                if (!string.Equals(stale, target, StringComparison.Ordinal))
                    File.Delete(stale);
            }
        }
        catch
        {
            // Cleanup only.
        }

        // A fresh client with a 20-minute overall cap. The shared client's 15 seconds would cut
        // off a large archive.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        foreach (var url in info.Urls)
        {
            try
            {
                await DownloadAsync(http, url, target, info.Size, progress, ct);
                if (await Sha256Async(target, ct) != info.Sha256)
                {
                    // The bad file is removed so the reuse check cannot pick it up later. The
                    // throw then moves on to the next mirror.
                    File.Delete(target);
                    throw new InvalidDataException($"sha256 mismatch from {url}");
                }

                return target;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation ends the loop. An idle timeout, which the
                // linked token reports as a cancellation, counts as a mirror failure.
                throw; // caller gave up; trying the next mirror now is waste
            }
            catch (Exception err)
            {
                Logging.SaveLog($"Obvora: update download failed from {url}: {err.Message}");
            }
        }

        return null;
    }

    private static async Task DownloadAsync(HttpClient http, string url, string target, long expectedSize, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Prefers the server's length. It falls back to the offered size, and a result of 0 means
        // progress is not reported.
        var total = response.Content.Headers.ContentLength ?? expectedSize;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        // File.Create truncates, so a retry from another mirror starts from an empty file.
        await using var output = File.Create(target);
        var buffer = new byte[64 * 1024];
        long read = 0;
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer is rearmed after every read, so only a gap of 60 seconds with no data cancels
        // the transfer.
        idle.CancelAfter(IdleTimeout);
        int n;
        while ((n = await input.ReadAsync(buffer, idle.Token)) > 0)
        {
            idle.CancelAfter(IdleTimeout);
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            if (total > 0)
                progress?.Report((double)read / total);
        }
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Lowercase hex, matching the form DesktopUpdateInfo.Sha256 is stored in.
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Keyed by digest, so each distinct build has its own attempt count.
    /// </summary>
    private static string ApplyAttemptsKey(string sha256) => "update_apply_" + sha256;

    /// <summary>True once two apply attempts have been started for this build.</summary>
    public static bool ForcedAttemptsExhausted(DesktopUpdateInfo info)
    {
        return CoreStore.Instance.GetLong(ApplyAttemptsKey(info.Sha256), 0) >= 2;
    }

    /// <summary>Hands the verified archive to the upgrade tool, counting each started attempt
    /// for the offered build. False when the tool is missing.</summary>
    public async Task<bool> ApplyAsync(string target)
    {
        if (!Utils.UpgradeAppExists(out var upgradeFileName))
        {
            Logging.SaveLog("Obvora: AmazTool missing, cannot apply update");
            return false;
        }

        // The key is taken from the current offer, not from the target file, and is captured
        // before the tool starts.
        var attemptsKey = ApplyAttemptsKey(Available?.Sha256 ?? "");
        return await AppManager.Instance.UpgradeAppAsync(() =>
        {
            var process = ProcUtils.ProcessStart(upgradeFileName, target, Utils.StartupPath());
            if (process is > 0)
            {
                // Counted only when a process actually started, so a failed launch does not use up
                // an attempt.
                CoreStore.Instance.Set(attemptsKey, CoreStore.Instance.GetLong(attemptsKey, 0) + 1);
            }
            return process;
        });
    }
}

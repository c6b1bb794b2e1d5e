/*
 * Sends launch and crash events to GA4 as Ga4Payload bodies through one shared HttpClient, and
 * does nothing while the measurement id or API secret is blank. State that must survive restarts
 * is kept in CoreStore: the random client id, the UTC day of the last accepted launch event, and
 * any crash body still waiting to be delivered. ReportCrash stores its body before posting and
 * clears it only after a successful post. Start runs in the background, first resends any stored
 * crash body, then sends at most one launch event per UTC day unless debug is on. Every failure is
 * logged and swallowed.
 */
namespace Obvora.Core.Telemetry;

using ServiceLib.Common;
using ServiceLib.Models.Configs;
using Obvora.Core.Entitlement;
using Obvora.Core.Policy;
using Obvora.Core.Storage;

/// <summary>
/// Desktop GA4 telemetry over the Measurement Protocol. Fire-and-forget:
/// every network, config or storage failure is swallowed and logged. Secrets
/// come from AppSecrets; telemetry is off while they are not configured.
/// </summary>
public sealed class Ga4Telemetry
{
    private const string ClientIdKey = "ga4_client_id";
    private const string LastLaunchDayKey = "ga4_last_launch_day";
    private const string PendingCrashKey = "ga4_pending_crash";
    private const string Endpoint = "https://www.google-analytics.com/mp/collect";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly Lazy<Ga4Telemetry> _instance = new(() => new Ga4Telemetry());

    public static Ga4Telemetry Instance => _instance.Value;

    public static bool Enabled => HasConfiguration(AppSecrets.Instance.Ga4ApiSecret, AppSecrets.Instance.Ga4MeasurementId);

    internal static bool HasConfiguration(string apiSecret, string measurementId)
        => !string.IsNullOrWhiteSpace(apiSecret) && !string.IsNullOrWhiteSpace(measurementId);

    /// <summary>
    /// Setting OBVORA_DEBUG_GA4=1 adds debug_mode to events, logs each response status and lifts
    /// the once-per-day launch limit.
    /// </summary>
    private static bool Debug => Environment.GetEnvironmentVariable("OBVORA_DEBUG_GA4") == "1";

    /// <summary>
    /// Unix seconds at the moment the instance is built, shared by every event this process sends.
    /// </summary>
    private readonly string _sessionId = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
    /// <summary>
    /// 0 until the first ReportCrash; Interlocked.Exchange sets it to 1 and returns the old value,
    /// so only the first caller continues.
    /// </summary>
    private int _crashReported;

    public string ClientId
    {
        get
        {
            var id = CoreStore.Instance.Get(ClientIdKey);
            // Created and stored on first read. If the save fails, the id still lives in CoreStore
            // memory for this process, but a new one appears after a restart.
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                CoreStore.Instance.Set(ClientIdKey, id);
            }
            return id;
        }
    }

    private Dictionary<string, string> UserProperties(string platform) => new()
    {
        ["platform"] = platform,
        ["app_version"] = ProductInfo.VersionName,
    };

    /// Sends the desktop_launch event, at most once per UTC day, after first
    /// retransmitting any pending crash report.
    public void Start(Config config)
    {
        if (!Enabled) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                var pending = CoreStore.Instance.Get(PendingCrashKey);
                // The pending crash is cleared only after a successful post; otherwise it is kept
                // for the next launch.
                if (!string.IsNullOrEmpty(pending) && await PostAsync(pending))
                    CoreStore.Instance.Set(PendingCrashKey, null);
                var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
                // The day is recorded only after a successful post, so a failed launch event is
                // tried again on the next start that same day.
                if (CoreStore.Instance.Get(LastLaunchDayKey) == today && !Debug) return;

                var platform = Ga4Payload.Platform;
                var parameters = Ga4Payload.LaunchParams(
                    ProductInfo.VersionName,
                    ProductInfo.VersionCode,
                    platform,
                    Ga4Payload.Arch,
                    Ga4Payload.OsVersion(),
                    config.UiItem?.CurrentLanguage ?? "",
                    EntitlementStore.IsEntitled(),
                    FreeUserPolicyService.Instance.InstallAgeDays,
                    Utils.IsPackagedInstall());
                var ok = await PostAsync(Ga4Payload.Body(ClientId, _sessionId, Ga4Payload.LaunchEvent, parameters, UserProperties(platform), Debug));
                if (ok) CoreStore.Instance.Set(LastLaunchDayKey, today);
            }
            catch (Exception e) { Logging.SaveLog("Obvora.Ga4Telemetry.start", e); }
        });
    }

    /// Persists a desktop_crash payload and tries to send it; next launch
    /// retransmits anything that failed now. One crash per process life.
    public void ReportCrash(Exception exception, string source)
    {
        if (!Enabled || Interlocked.Exchange(ref _crashReported, 1) == 1) return;
        try
        {
            var platform = Ga4Payload.Platform;
            var body = Ga4Payload.Body(ClientId, _sessionId, Ga4Payload.CrashEvent, Ga4Payload.CrashParams(exception, source, ProductInfo.VersionName, platform), UserProperties(platform), Debug);
            // The body is stored before sending, so if the process dies during the post, Start can
            // still resend it.
            CoreStore.Instance.Set(PendingCrashKey, body);
            var post = PostAsync(body);
            // Blocks the caller for up to 5 seconds; on a timeout the body stays pending even if
            // the post finishes later, so the next launch may send it again.
            var ok = post.Wait(TimeSpan.FromSeconds(5)) && post.Result;
            if (ok) CoreStore.Instance.Set(PendingCrashKey, null);
        }
        catch (Exception e) { Logging.SaveLog("Obvora.Ga4Telemetry.crash", e); }
    }

    /// POST to the Measurement Protocol collect endpoint. GA4 always answers
    /// 204 even for malformed bodies, so a status code is only a transport check.
    private static async Task<bool> PostAsync(string body)
    {
        try
        {
            var secrets = AppSecrets.Instance;
            // The measurement id and secret travel escaped in the query string, not in the body.
            var url = $"{Endpoint}?measurement_id={Uri.EscapeDataString(secrets.Ga4MeasurementId)}&api_secret={Uri.EscapeDataString(secrets.Ga4ApiSecret)}";
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content);
            if (Debug) Logging.SaveLog($"Obvora: GA4 {(int)response.StatusCode} for {body.Length} bytes");
            // Any 2xx status counts as delivered.
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            Logging.SaveLog($"Obvora: GA4 unreachable ({e.GetType().Name})");
            return false;
        }
    }
}

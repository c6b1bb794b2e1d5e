namespace Obvora.Core.Policy;

using System.Text.Json;

using ServiceLib.Common;

using Obvora.Core.Entitlement;
using Obvora.Core.Storage;

/// <summary>One step of the pre-connect delay ladder: sessions of a <see cref="AfterDays"/>-or-older install cost <see cref="Seconds"/>.</summary>
public sealed record ConnectGateStep(int AfterDays, int Seconds);

/// <summary>
/// Limits for FREE users, read from the downloaded policy document.
/// </summary>
public sealed record FreeUserPolicy(
    int FreeSessionMinutes, int FreeServerLimit, int FreeSkipFastest, IReadOnlyList<ConnectGateStep> ConnectGate)
{
    /// <summary>Fallback used when no valid policy document is cached.</summary>
    public static readonly FreeUserPolicy Default = new(
        60, 0, 5, [new(0, 5), new(7, 10), new(30, 15)]);

    /// <summary>Seconds of the ladder step that applies to a fresh or established install (0 when the document has no steps).</summary>
    public int GateSeconds(int installAgeDays)
    {
        // The last step whose threshold the age reaches wins. Example with the default ladder: age
        // 8 gives 10 seconds, age 30 or more gives 15. A negative age counts as 0; a ladder whose
        // smallest AfterDays is above the age gives 0.
        return ConnectGate
            .Where(s => s.AfterDays <= Math.Max(installAgeDays, 0))
            .OrderBy(s => s.AfterDays)
            .LastOrDefault()?.Seconds ?? 0;
    }

    /// <summary>Reads <c>document.policy.{freeSessionMinutes,freeServerLimit,freeSkipFastest,connectGate}</c>
    /// (absent/out-of-range values keep the fallback).</summary>
    public static FreeUserPolicy Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Default;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("policy", out var policy)
                || policy.ValueKind != JsonValueKind.Object)
            {
                return Default;
            }

            // A ladder without any valid step keeps the whole shipped default.
            var gate = Default.ConnectGate;
            if (policy.TryGetProperty("connectGate", out var ladder) && ladder.ValueKind == JsonValueKind.Array)
            {
                // Invalid fields map to -1 and are then dropped, so one bad step is skipped
                // instead of rejecting the whole ladder.
                var steps = ladder
                    .EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.Object)
                    .Select(e => new ConnectGateStep(
                        Int(e, "afterDays", -1, 0, 3650),
                        Int(e, "seconds", -1, 0, 60)))
                    .Where(s => s.AfterDays >= 0 && s.Seconds >= 0)
                    .OrderBy(s => s.AfterDays)
                    .ToList();
                if (steps.Count > 0)
                {
                    gate = steps;
                }
            }

            return new FreeUserPolicy(
                Int(policy, "freeSessionMinutes", Default.FreeSessionMinutes, 0, 24 * 60),
                Int(policy, "freeServerLimit", Default.FreeServerLimit, 0, 1000),
                Int(policy, "freeSkipFastest", Default.FreeSkipFastest, 0, 100),
                gate);
        }
        catch
        {
            // Malformed JSON falls back to the full default instead of throwing to callers.
            return Default;
        }
    }

    private static int Int(JsonElement e, string name, int fallback, int min, int max)
    {
        // Out-of-range or non-integer values fall back rather than being clamped, so 2000 session
        // minutes becomes 60, not 1440.
        return e.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) && n >= min && n <= max
            ? n
            : fallback;
    }
}

/// <summary>
/// Live snapshot of the free-user policy: the value from the cached policy document
/// when one is stored, otherwise <see cref="FreeUserPolicy.Default"/>. The cached
/// document keeps serving until the next fetch lands.
/// </summary>
public sealed class FreeUserPolicyService
{
    private const string DocumentKey = "desktop_policy_json";
    private const string FetchedAtKey = "desktop_policy_fetched_at_ms";
    private const string FirstRunKey = "first_run_ms";
    private const string PolicyPath = "/v1/desktop/policy";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Lazy<FreeUserPolicyService> _instance = new(() => new FreeUserPolicyService());
    public static FreeUserPolicyService Instance => _instance.Value;

    /// <summary>Base URLs, tried in order.</summary>
    internal Func<IReadOnlyList<string>> BaseUrls { get; set; } = () => ExternalEntitlementApi.Instance.BaseUrls;

    /// <summary>Fires after a refresh stored a different document.</summary>
    public event Action? Changed;

    /// <summary>
    /// Re-parsed from storage on every read, so a stored refresh takes effect at once without extra
    /// state.
    /// </summary>
    public FreeUserPolicy Current => FreeUserPolicy.Parse(CoreStore.Instance.Get(DocumentKey));

    /// <summary>
    /// Install age in whole days, anchored on the first run. A missing anchor is
    /// stored now and counts as 0 days; an anchor in the future (clock moved back)
    /// also counts as 0 so the ladder never jumps to the top step.
    /// </summary>
    public int InstallAgeDays
    {
        get
        {
            var installed = CoreStore.Instance.GetLong(FirstRunKey);
            if (installed <= 0)
            {
                installed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                CoreStore.Instance.Set(FirstRunKey, installed);
            }

            // Whole days, truncated; a future anchor gives a negative value that is clamped to 0.
            return (int)Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - installed) / 86_400_000);
        }
    }

    public async Task RefreshAsync(bool force = false, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Skip while the last fetch is younger than the refresh interval.
        var last = CoreStore.Instance.GetLong(FetchedAtKey);
        // A timestamp in the future (clock moved back) does not count as fresh, so a fetch goes
        // ahead.
        if (!force && last > 0 && last <= now && now - last < RefreshInterval.TotalMilliseconds)
        {
            return;
        }

        foreach (var baseUrl in BaseUrls())
        {
            try
            {
                using var response = await Http.GetAsync(
                    baseUrl + PolicyPath, HttpCompletionOption.ResponseHeadersRead, ct);
                // ContentLength can be null (chunked); then the length check after reading the
                // body is what enforces the 16 KB limit.
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 16 * 1024)
                {
                    continue;
                }

                var json = await response.Content.ReadAsStringAsync(ct);
                if (json.Length > 16 * 1024)
                {
                    continue;
                }

                using var doc = JsonDocument.Parse(json);
                // Only the presence of "policy" is checked; its fields are checked at read time by
                // Parse.
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("policy", out _))
                {
                    continue;
                }

                var changed = CoreStore.Instance.Get(DocumentKey) != json;
                CoreStore.Instance.Set(DocumentKey, json);
                // The fetch time is stored only on success, so a failed round tries again on the
                // next call instead of waiting six hours.
                CoreStore.Instance.Set(FetchedAtKey, now);
                if (changed)
                {
                    Changed?.Invoke();
                }

                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation propagates; timeouts from the client's own 15 s limit fall
                // through to the next URL.
                throw;
            }
            catch (Exception ex)
            {
                Logging.SaveLog(
                    $"Obvora.FreeUserPolicy: {new Uri(baseUrl).Host} unavailable ({ex.GetType().Name})");
            }
        }
    }
}

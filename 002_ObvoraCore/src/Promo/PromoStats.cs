/*
 * Counts promotion events in memory, keyed by event name and cleaned key, and uploads them in JSON
 * batches to the first base URL that accepts them. Count and ImpressionOnce add to one shared
 * table under a lock. Start sets a timer that calls FlushAsync every five minutes. FlushAsync
 * takes a batch out of the table before posting it and puts the batch back when no base URL
 * succeeds.
 */
namespace Obvora.Core.Promo;

using System.Text.Json;

using Obvora.Core.Entitlement;

using ServiceLib.Common;
public sealed class PromoStats
{
    public const string Impression = "impression";
    public const string Click = "click";
    public const string PremiumOpen = "premium_open";
    public const string Order = "order";
    public const string Paid = "paid";

    /// <summary>Base URLs, tried in order.</summary>
    internal Func<IReadOnlyList<string>> BaseUrls { get; set; } = () => ExternalEntitlementApi.Instance.BaseUrls;

    private const string StatsPath = "/v1/promo/stats";
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMinutes(5);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Lazy<PromoStats> _instance = new(() => new PromoStats());
    public static PromoStats Instance => _instance.Value;

    private readonly Lock _lock = new();
    private readonly Dictionary<(string Event, string Key), int> _counts = new();
    private readonly HashSet<string> _seenThisSession = [];
    private Timer? _timer;

    public void Start()
    {
        // The ??= keeps the first timer when Start is called again; the first timed flush comes
        // one interval after Start.
        _timer ??= new Timer(async _ => await FlushAsync(), null, FlushInterval, FlushInterval);
    }

    /// <summary>Keys are bounded to 64 chars of [a-zA-Z0-9._:-]; impressions and clicks are not counted for entitled users.</summary>
    public void Count(string @event, string key, int by = 1)
    {
        // Entitlement is checked when the event is counted, so counts taken earlier stay in the
        // table and are still sent.
        if (EntitlementStore.IsEntitled() && (@event == Impression || @event == Click))
        {
            return;
        }

        // Cleaning before keying merges raw keys that clean to the same string, such as "a b" and
        // "ab", into one counter.
        key = Sanitize(key);
        lock (_lock)
        {
            _counts[(@event, key)] = _counts.GetValueOrDefault((@event, key)) + by;
        }
    }

    /// <summary>One impression per (placement, logical item) per process lifetime — library redraws don't inflate the counter.</summary>
    public void ImpressionOnce(string placement, string id)
    {
        lock (_lock)
        {
            // Add returning false marks a repeat. The pair is recorded even when Count then drops
            // it for an entitled user, so it will not be counted later in the same process.
            if (!_seenThisSession.Add($"{placement}:{id}"))
            {
                return;
            }
        }

        Count(Impression, $"{placement}:{id}");
    }

    public async Task FlushAsync()
    {
        List<(string Event, string Key, int Count)> batch;
        lock (_lock)
        {
            if (_counts.Count == 0)
            {
                return;
            }

            // The batch (at most 64 pairs of at most 10000 each) leaves the table while holding the
            // lock, so events counted during the upload are neither lost nor sent twice, and what
            // did not fit stays for the next flush.
            batch = _counts.Take(64).Select(c => (c.Key.Event, c.Key.Key, Math.Min(c.Value, 10000))).ToList();
            foreach (var (evt, key, count) in batch)
            {
                // A pair holding 12000 sends 10000 and keeps 2000; a pair holding 7 sends 7 and is
                // removed.
                if ((_counts[(evt, key)] -= count) == 0) _counts.Remove((evt, key));
            }
        }

        var body = JsonSerializer.Serialize(new
        {
            platform = "desktop",
            appVersion = ProductInfo.VersionCode,
            events = batch.Select(b => new { @event = b.Event, key = b.Key, count = b.Count })
        });
        foreach (var baseUrl in BaseUrls())
        {
            try
            {
                using var content = new StringContent(body, System.Text.Encoding.UTF8,
                    "application/json");
                using var resp = await Http.PostAsync(baseUrl + StatsPath, content);
                // Only a success status ends the flush; an error status or an exception moves on
                // to the next base URL.
                if (resp.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog(
                    $"Obvora.PromoStats: {new Uri(baseUrl).Host} unavailable ({ex.GetType().Name})");
            }
        }

        // Reached only when every base URL failed; adding back merges the batch with anything
        // counted during the upload.
        lock (_lock)
        {
            foreach (var (evt, key, count) in batch)
            {
                _counts[(evt, key)] = _counts.GetValueOrDefault((evt, key)) + count;
            }
        }
    }

    private static string Sanitize(string key)
    {
        var clean = new string(key.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_' or ':').ToArray());
        // "promo banner#1" becomes "promobanner1"; a key with no allowed characters becomes
        // "unknown".
        return clean.Length > 0 ? clean[..Math.Min(clean.Length, 64)] : "unknown";
    }
}

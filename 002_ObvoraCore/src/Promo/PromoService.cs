/*
 * Keeps the managed promo document current and hands it to PromoPolicy for the UI. Start schedules
 * RefreshAsync every six hours, first after two seconds. RefreshAsync tries each base URL in turn,
 * stores the first usable document and its fetch time in CoreStore, then raises Changed. Current
 * and NextInterstitial read the cached document, loading it from the store on first use.
 * NextInterstitial and RecordInterstitialShown share the stored show history and last-interstitial
 * time, and ImagePathAsync caches promo images as temp files.
 */
using System.Net.Http;
using System.Text.Json;
using Obvora.Core.Config;
using Obvora.Core.Crypto;
using Obvora.Core.Storage;
using ServiceLib.Common;

namespace Obvora.Core.Promo;

public sealed class PromoService
{
    public static PromoService Instance => _instance.Value;
    private static readonly Lazy<PromoService> _instance =
        new(() => new PromoService());

    /// <summary>
    /// Settable; defaults to the entitlement API's base URL list, read on each refresh.
    /// </summary>
    internal Func<IReadOnlyList<string>> BaseUrls { get; set; } =
        () => Entitlement.ExternalEntitlementApi.Instance.BaseUrls;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);

    private const long MaxImageBytes = 2097152L;
    private const string DocumentKey = "promo_document_json";
    private const string FetchedAtKey = "promo_fetched_at_ms";
    private const string PromoPath = "/v1/promo/desktop";
    /// <summary>
    /// The 256 KiB cap is checked against the declared Content-Length and again against the body
    /// string's length.
    /// </summary>
    private const int MaxDocumentBytes = 262144;

    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Completed by the first RefreshAsync that gets past the gate, whether it fetched, skipped or
    /// failed. Continuations run asynchronously, outside the finally block.
    /// </summary>
    private readonly TaskCompletionSource _firstRefresh = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Null until loaded from the store or fetched.
    /// </summary>
    private PromoDocument? _document;
    private const string ShownKey = "promo_interstitial_shown";
    private const string LastInterstitialKey = "promo_interstitial_last_ms";

    public event Action? Changed;

    /// <summary>
    /// Entitlement and local time are read fresh on every call.
    /// </summary>
    public List<PromoView> Current(string placement, string language)
    {
        var context = new PromoContext(
            language,
            Platform,
            Entitlement.EntitlementStore.IsEntitled(),
            ProductInfo.VersionCode,
            DateTimeOffset.Now);
        return PromoPolicy.Select(Document()?.Items, placement, context);
    }

    public Task FirstRefresh => _firstRefresh.Task;

    public void Start()
    {
        // The async lambda becomes an async void TimerCallback, so exceptions are caught and
        // logged inside it.
        _timer ??= new System.Threading.Timer(async _ =>
        {
            try { await RefreshAsync(false); }
            catch (Exception ex) { Logging.SaveLog("Obvora.PromoService.refresh", ex); }
        }, null, TimeSpan.FromSeconds(2), RefreshInterval);
    }

    private PromoDocument? Document()
    {
        // A stored document that fails to parse gives null, and loading is tried again on the next
        // call.
        if (_document != null) return _document;
        try
        {
            var json = CoreStore.Instance.Get(DocumentKey);
            _document = json == null ? null : JsonSerializer.Deserialize<PromoDocument>(json, ConfigResponse.JsonOptions);
        }
        catch { _document = null; }
        return _document;
    }

    public async Task<bool> RefreshAsync(bool force, CancellationToken ct = default)
    {
        // Only one refresh runs at a time, whether it comes from the timer or from a caller.
        await _refreshGate.WaitAsync(ct);
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var fetched = CoreStore.Instance.GetLong(FetchedAtKey, 0);
            // A fetch less than six hours old is kept unless force is set. A fetch time later than
            // now does not count as recent.
            if (!force && fetched > 0 && fetched <= now && now - fetched < RefreshInterval.TotalMilliseconds) return false;

            foreach (var baseUrl in BaseUrls())
            {
                try
                {
                    using var response = await Http.GetAsync(
                        baseUrl + PromoPath, HttpCompletionOption.ResponseHeadersRead, ct);
                    // Reading headers first lets an oversized declared length be rejected before
                    // the body is read; a response without a length is checked after reading.
                    if (!response.IsSuccessStatusCode ||
                        response.Content.Headers.ContentLength is > MaxDocumentBytes) continue;

                    var json = await response.Content.ReadAsStringAsync(ct);
                    if (json.Length > MaxDocumentBytes) continue;
                    var document = JsonSerializer.Deserialize<PromoDocument>(json, ConfigResponse.JsonOptions);
                    // A document without Items counts as a failed source, and the next URL is
                    // tried.
                    if (document?.Items == null) continue;

                    // The raw JSON is persisted so Document() can rebuild the same object after a
                    // restart.
                    CoreStore.Instance.Set(DocumentKey, json);
                    CoreStore.Instance.Set(FetchedAtKey, now);
                    _document = document;
                    Changed?.Invoke();
                    return true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only caller cancellation propagates; timeouts and other failures are logged,
                    // and the next URL is tried.
                    throw;
                }
                catch (Exception ex)
                {
                    Logging.SaveLog($"Obvora.PromoService: {new Uri(baseUrl).Host} unavailable ({ex.GetType().Name})");
                }
            }
            // When every source fails, the previous document and fetch time stay in place.
            return false;
        }
        finally
        {
            _refreshGate.Release();
            _firstRefresh.TrySetResult();
        }
    }

    /// <summary>
    /// Values match the lowercase platform comparison in PromoPolicy; any system other than Windows
    /// or macOS reports linux.
    /// </summary>
    public static string Platform => Utils.IsWindows() ? "windows" : Utils.IsMacOS() ? "macos" : "linux";

    /// <summary>
    /// Returns the first interstitial in Select's ranking whose trigger matches exactly and whose
    /// frequency limits allow it, or null.
    /// </summary>
    public PromoView? NextInterstitial(string trigger, string language)
    {
        var now = DateTimeOffset.Now;
        var shown = ReadShown();
        var lastAny = CoreStore.Instance.GetLong(LastInterstitialKey, 0);
        return Current(PromoPolicy.PlacementInterstitial, language)
            .FirstOrDefault(p => p.Trigger == trigger && PromoPolicy.FrequencyAllows(p, shown.GetValueOrDefault(p.Id), lastAny, now));
    }

    public void RecordInterstitialShown(string id)
    {
        var now = DateTimeOffset.Now;
        var today = now.ToString("yyyy-MM-dd");
        var shown = ReadShown();
        var previous = shown.GetValueOrDefault(id);
        // Continues today's count or restarts at 1 on a new day. Example: a stored count of 2 for
        // today becomes 3.
        shown[id] = new PromoShown(today, previous?.Day == today ? previous.Count + 1 : 1, now.ToUnixTimeMilliseconds());
        // Only the 50 most recently shown entries are kept.
        var bounded = shown.OrderByDescending(p => p.Value.LastMillis).Take(50).ToDictionary(p => p.Key, p => p.Value);
        CoreStore.Instance.Set(ShownKey, JsonSerializer.Serialize(bounded));
        // This single timestamp drives the gap check for every interstitial.
        CoreStore.Instance.Set(LastInterstitialKey, now.ToUnixTimeMilliseconds());
    }

    private static Dictionary<string, PromoShown> ReadShown()
    {
        // Missing or unreadable history reads as empty, which lifts every per-item cap.
        try { return JsonSerializer.Deserialize<Dictionary<string, PromoShown>>(CoreStore.Instance.Get(ShownKey) ?? "{}") ?? new(); }
        catch { return new(); }
    }

    public async Task<string?> ImagePathAsync(string url, CancellationToken ct = default)
    {
        if (!PromoPolicy.IsSafeUrl(url)) return null;
        try
        {
            var dir = Utils.GetTempPath("promo");
            Directory.CreateDirectory(dir);
            // Each URL maps to one file named by Base64Url.Sha256, and an existing non-empty file
            // is reused without downloading.
            var path = Path.Combine(dir, Base64Url.Sha256(url));
            if (File.Exists(path) && new FileInfo(path).Length > 0) return path;

            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // Responses over 2 MiB are refused by declared length, and the loop re-checks the
            // running total when no length is sent.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > MaxImageBytes) return null;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(chunk, ct)) > 0)
            {
                if (buffer.Length + read > MaxImageBytes) return null;
                buffer.Write(chunk, 0, read);
            }
            if (buffer.Length == 0) return null;

            // Writing to a .part file and then moving it means the existence check never finds a
            // half-written image.
            var partial = path + ".part";
            await File.WriteAllBytesAsync(partial, buffer.ToArray(), ct);
            File.Move(partial, path, true);
            return path;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { Logging.SaveLog("Obvora.PromoService.image", ex); return null; }
    }
}

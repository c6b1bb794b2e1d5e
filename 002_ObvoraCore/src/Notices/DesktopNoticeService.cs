using System.Net.Http;
using System.Text.Json;
using Obvora.Core.Storage;
using ServiceLib.Common;
using ServiceLib.Manager;

namespace Obvora.Core.Notices;

/// <summary>
/// Service notices for desktop users: fetched from the same hosts as the promo feed and shown
/// once each through the notice area.
/// </summary>
public sealed class DesktopNoticeService
{
    public static DesktopNoticeService Instance => _instance.Value;
    private static readonly Lazy<DesktopNoticeService> _instance = new(() => new DesktopNoticeService());

    internal Func<IReadOnlyList<string>> BaseUrls { get; set; } =
        () => Entitlement.ExternalEntitlementApi.Instance.BaseUrls;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    private const string NoticesPath = "/v1/desktop/notices";
    private const string ShownKey = "desktop_notices_shown";
    private const int MaxRemembered = 100;

    private System.Threading.Timer? _timer;

    public void Start()
    {
        _timer ??= new System.Threading.Timer(async _ =>
        {
            try { await RefreshAsync(); }
            catch (Exception ex) { Logging.SaveLog("Obvora.DesktopNoticeService.refresh", ex); }
        }, null, TimeSpan.FromSeconds(5), RefreshInterval);
    }

    /// <summary>Fetches the notices from the first host that answers and shows the ones not shown before. Returns how many were shown.</summary>
    public async Task<int> RefreshAsync(CancellationToken ct = default)
    {
        foreach (var baseUrl in BaseUrls())
        {
            try
            {
                using var response = await Http.GetAsync(baseUrl + NoticesPath, ct);
                if (!response.IsSuccessStatusCode) continue;
                var json = await response.Content.ReadAsStringAsync(ct);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("notices", out var notices) || notices.ValueKind != JsonValueKind.Array) continue;

                var shown = ReadShown();
                var count = 0;
                foreach (var notice in notices.EnumerateArray())
                {
                    var id = Str(notice, "id");
                    var text = string.Join(": ", new[] { Str(notice, "title"), Str(notice, "text") }.Where(s => s.Length > 0));
                    if (id.Length == 0 || text.Length == 0 || shown.Contains(id)) continue;
                    NoticeManager.Instance.Enqueue(text);
                    shown.Add(id);
                    count++;
                }
                CoreStore.Instance.Set(ShownKey, JsonSerializer.Serialize(shown.TakeLast(MaxRemembered)));
                return count;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logging.SaveLog($"Obvora.DesktopNoticeService: {new Uri(baseUrl).Host} unavailable ({ex.GetType().Name})");
            }
        }
        return 0;
    }

    private static List<string> ReadShown()
    {
        try { return JsonSerializer.Deserialize<List<string>>(CoreStore.Instance.Get(ShownKey) ?? "[]") ?? []; }
        catch { return []; }
    }

    private static string Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()!.Trim() : "";
}

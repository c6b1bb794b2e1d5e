/*
 * Finds the public IP and country seen through a given proxy. It queries each entry of Services in
 * order over one HttpClient with a 6-second timeout and returns the first response Parse can read.
 * A service that errors or returns unusable JSON is skipped, and null means none succeeded.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Obvora.Core.Net;

/// <summary>
/// Exit address lookup.
/// Each service is parsed structurally and the exit country is read from
/// whichever field the provider uses (ip-api returns "countryCode", others
/// "country").
/// </summary>
public static class ExitAddressLookup
{
    /// <summary>Tried in order; fall through on failure.</summary>
    private static readonly string[] Services =
    {
        "https://ipinfo.io/json",
        "http://ip-api.com/json/?fields=query,countryCode",
        "https://api.ip.sb/geoip",
        "https://api.ipapi.is",
    };

    public readonly record struct Result(string Ip, string Country);

    public static async Task<Result?> QueryAsync(IWebProxy? proxy, CancellationToken ct)
    {
        using var handler = new HttpClientHandler { Proxy = proxy, UseProxy = true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Obvora/1.0");

        foreach (var url in Services)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A response that parses but has no IP makes Parse return null, so it falls
                // through to the next service just like an HTTP error.
                if (Parse(await http.GetStringAsync(url, ct)) is { } result)
                {
                    return result;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // This rethrows only when the caller cancelled. An HttpClient timeout also raises
                // OperationCanceledException, but with ct not cancelled, so it counts as a failed
                // service.
                throw;
            }
            catch (Exception)
            {
                // Try the next provider.
            }
        }

        return null;
    }

    public static Result? Parse(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject o)
        {
            return null;
        }

        // Returns the first key whose value is a non-blank string. GetValue<string> throws if that
        // key holds a number or object, and inside QueryAsync this counts as a failed service.
        string? Pick(params string[] keys) => keys
            .Select(k => o[k]?.GetValue<string>())
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        var ip = Pick("ip", "query", "clientIp", "ip_addr");
        if (ip is null)
        {
            return null;
        }

        // The country falls back to a nested location.country_code and then to "", so a result's
        // country is never null.
        var country = Pick("country_code", "countryCode", "country")
            ?? (o["location"] as JsonObject)?["country_code"]?.GetValue<string>()
            ?? "";
        return new Result(ip.Trim(), country.Trim());
    }
}

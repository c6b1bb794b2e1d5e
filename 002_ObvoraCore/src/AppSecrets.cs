using System.Text.Json;

namespace Obvora.Core;

/// <summary>
/// Hosts and keys the core library uses, read from appsettings.json beside the program. A blank
/// value means "not configured": its source is skipped or its feature stays off.
/// </summary>
public sealed class AppSecrets
{
    public const string FileName = "appsettings.json";

    private static readonly Lazy<AppSecrets> _instance = new(() => Load(Path.Combine(AppContext.BaseDirectory, FileName)));

    public static AppSecrets Instance => _instance.Value;

    public string VpnEncryptKey { get; init; } = "";
    public string Gitee1 { get; init; } = "";
    public string Gitee2 { get; init; } = "";
    public string Gitee3 { get; init; } = "";
    public string GiteeToken1 { get; init; } = "";
    public string GiteeToken2 { get; init; } = "";
    public string GiteeToken3 { get; init; } = "";
    public string Cdn { get; init; } = "";
    public string Jsdelivr { get; init; } = "";
    public string Github { get; init; } = "";
    public string Api { get; init; } = "";
    /// <summary>Comma-separated https base URLs of the Worker API.</summary>
    public string ExternalApiBaseUrls { get; init; } = "";
    public string SubscriptionApiBackupBaseUrl { get; init; } = "";
    /// <summary>Never read from the file: the program has no key; only code may hand one in.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SubscriptionBackupSigningPublicKey { get; init; } = "";
    public string Ga4ApiSecret { get; init; } = "";
    public string Ga4MeasurementId { get; init; } = "";

    /// <summary>A missing or unreadable file gives blank settings.</summary>
    public static AppSecrets Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<AppSecrets>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            }
        }
        catch (Exception ex)
        {
            ServiceLib.Common.Logging.SaveLog("Obvora.AppSecrets", ex);
        }
        return new();
    }
}

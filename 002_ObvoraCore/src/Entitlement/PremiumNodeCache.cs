using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obvora.Core.Config;
using Obvora.Core.Storage;

namespace Obvora.Core.Entitlement;

/// <summary>A cached premium-node package and the time until which it is valid.</summary>
public sealed record CachedPremiumNodeSet(string Content, long ValidUntilMillis);

/// <summary>Content rules for premium-node packages, checked before storage and again on read.</summary>
public static class PremiumNodeContentPolicy
{
    private const int MaxNodeCount = 100;
    /// <summary>
    /// Matches ExternalEntitlementProtocol.MaxPremiumNodeChars.
    /// </summary>
    private const int MaxContentBytes = 128 * 1024;
    private const string ManagedPath = "ecfg6_premium";

    /// <summary>Returns the content when it is already in normalized form (one distinct protected config URI
    /// per line, no blank lines or surrounding spaces) and passes import sanitization unchanged; otherwise null.</summary>
    public static string NormalizedOrNull(string content)
    {
        // The char check is cheap. UTF-8 can need up to three bytes per char, so the byte count is
        // checked too.
        if (string.IsNullOrWhiteSpace(content) || content.Length > MaxContentBytes ||
            Encoding.UTF8.GetByteCount(content) > MaxContentBytes) return null;

        // The result is compared with the original below. A BOM, '\r', blank lines or padded lines
        // therefore cause rejection, not repair.
        var lines = (content.StartsWith('\uFEFF') ? content[1..] : content)
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        // Duplicate lines are rejected, not collapsed.
        if (lines.Count is < 1 or > MaxNodeCount || lines.Distinct().Count() != lines.Count) return null;
        var normalized = string.Join("\n", lines);
        if (normalized != content) return null;

        // Sanitization must discard nothing and change nothing, or the package is refused.
        var imported = RemoteConfigContentPolicy.SanitizeForImport(ManagedPath, normalized);
        return imported.DiscardedLineCount == 0 && imported.Content == normalized &&
               lines.All(RemoteConfigContentPolicy.IsProtectedConfigUri)
            ? normalized
            : null;
    }
}

/// <summary>One sealed local cache entry bound to its content's SHA-256. An expired, implausibly far-future or
/// mismatched entry is cleared on read.</summary>
public static class PremiumNodeCache
{
    /// <summary>
    /// Separates this record's HMAC from other sealed records.
    /// </summary>
    private const string Domain = "premium-nodes-v1";
    private const string Key = "premium_node_cache_v1";
    /// <summary>
    /// 5 * 60 * 1000 = 300,000 ms.
    /// </summary>
    private const long AllowedFutureSkewMillis = 5 * 60 * 1000;

    sealed class Record
    {
        [JsonPropertyName("validUntilMillis")] public long ValidUntilMillis { get; set; }
        [JsonPropertyName("contentHash")] public string ContentHash { get; set; } = "";
        [JsonPropertyName("content")] public string Content { get; set; } = "";
    }

    public static CachedPremiumNodeSet ReadValid(long? nowMillis = null)
    {
        var raw = CoreStore.Instance.Get(Key);
        if (string.IsNullOrEmpty(raw)) return null;
        var payload = SealedRecord.Open(Domain, raw);
        Record p = null;
        // A deserialization error is treated like a missing or unopenable record.
        try { p = payload == null ? null : JsonSerializer.Deserialize<Record>(payload); } catch { }
        var now = nowMillis ?? EntitlementStore.Now();
        // The upper bound is now + 72 h + 5 min. An entry that looks further ahead, as after the
        // local clock is set back, is cleared along with expired or mismatched ones, so it is not
        // re-parsed on every read.
        if (p == null ||
            p.ValidUntilMillis <= now ||
            p.ValidUntilMillis > now + ExternalEntitlementProtocol.MaxLeaseMillis + AllowedFutureSkewMillis ||
            PremiumNodeContentPolicy.NormalizedOrNull(p.Content) == null ||
            ExternalEntitlementProtocol.PremiumNodesContentHash(p.Content) != p.ContentHash)
        {
            Clear();
            return null;
        }
        return new CachedPremiumNodeSet(p.Content, p.ValidUntilMillis);
    }

    /// <summary>Stores normalized content sealed together with its hash; invalid content or an expiry outside
    /// the allowed window is rejected.</summary>
    public static bool Store(string content, long validUntilMillis, long? nowMillis = null)
    {
        // The hash is taken over the normalized content, the same form ReadValid rehashes.
        var normalized = PremiumNodeContentPolicy.NormalizedOrNull(content);
        if (normalized == null) return false;
        var now = nowMillis ?? EntitlementStore.Now();
        if (validUntilMillis <= now ||
            validUntilMillis > now + ExternalEntitlementProtocol.MaxLeaseMillis + AllowedFutureSkewMillis)
            return false;
        var record = new Record
        {
            ValidUntilMillis = validUntilMillis,
            ContentHash = ExternalEntitlementProtocol.PremiumNodesContentHash(normalized),
            Content = normalized,
        };
        return CoreStore.Instance.Set(Key, SealedRecord.Seal(Domain,
            JsonSerializer.Serialize(record)));
    }

    /// <summary>Deletes the cached premium-node block.</summary>
    public static void Clear() => CoreStore.Instance.Set(Key, null);
}

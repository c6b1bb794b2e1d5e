using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvora.Core.Entitlement;

/// <summary>
/// The stored evidence of a successful entitlement verification for an install identity.
/// <para>All times are absolute Unix milliseconds.</para>
/// </summary>
public sealed class EntitlementRecord
{
    /// <summary>Absolute time (Unix millis) this disposition was last proven by a verification.</summary>
    [JsonPropertyName("verifiedAtMillis")]
    public long VerifiedAtMillis { get; set; }

    /// <summary>Absolute time (Unix millis) up to which this proof authorizes use <i>after</i> it was verified.</summary>
    [JsonPropertyName("validUntilMillis")]
    public long ValidUntilMillis { get; set; }

    /// <summary>Whether the last verification was an *activation* disposition.</summary>
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    /// <summary>Which verification path last succeeded, for user-facing provenance and diagnostics.</summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    /// <summary>Absolute Unix-millis expiry as reported by the service.</summary>
    [JsonPropertyName("expiresAtMillis")]
    public long ExpiresAtMillis { get; set; }
}

/*
 * Holds a JSON body that System.Text.Json maps through the JsonPropertyName keys. Every property
 * is nullable and init-only, so a field missing from the payload stays null. This lets one shape
 * carry replies that each fill a different subset of fields.
 */
namespace Obvora.Core.Entitlement;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Sealed record, so two instances are equal when all of their listed properties are equal.
/// </summary>
public sealed record ExternalAccountResponse
{
    [JsonPropertyName("email")] public string? Email { get; init; }

    /// <summary>
    /// Nullable so that an absent field reads as null rather than false.
    /// </summary>
    [JsonPropertyName("verified")] public bool? Verified { get; init; }

    [JsonPropertyName("sessionExpiresAtMillis")] public long? SessionExpiresAtMillis { get; init; }

    [JsonPropertyName("boundOrders")] public int? BoundOrders { get; init; }

    [JsonPropertyName("challengeId")] public string? ChallengeId { get; init; }

    [JsonPropertyName("expiresAtMillis")] public long? ExpiresAtMillis { get; init; }

    [JsonPropertyName("retryAfterSeconds")] public int? RetryAfterSeconds { get; init; }

    /// <summary>
    /// Null when the key is missing, which a caller can tell apart from an empty list.
    /// </summary>
    [JsonPropertyName("orders")] public List<ExternalAccountOrder>? Orders { get; init; }

    [JsonPropertyName("nextCursor")] public string? NextCursor { get; init; }

    [JsonPropertyName("orderNo")] public string? OrderNo { get; init; }

    [JsonPropertyName("restoreCode")] public string? RestoreCode { get; init; }

    [JsonPropertyName("error")] public string? Error { get; init; }

    [JsonPropertyName("capabilities")] public ExternalAccountCapabilities? Capabilities { get; init; }

    [JsonPropertyName("changeId")] public string? ChangeId { get; init; }

    [JsonPropertyName("oldEmail")] public string? OldEmail { get; init; }

    [JsonPropertyName("newEmail")] public string? NewEmail { get; init; }

    [JsonPropertyName("scopeId")] public string? ScopeId { get; init; }

    [JsonPropertyName("scopePackages")] public List<string>? ScopePackages { get; init; }

    [JsonPropertyName("movedOrders")] public int? MovedOrders { get; init; }

    [JsonPropertyName("orderScope")] public string? OrderScope { get; init; }
}

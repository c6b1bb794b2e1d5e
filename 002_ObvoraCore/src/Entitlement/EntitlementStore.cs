/*
 * Keeps one sealed entitlement record in the shared core store, and also defines the JSON shapes
 * for external account requests, capabilities and orders. Store serializes a verification to JSON
 * and seals it under a fixed domain; Read opens it with the same domain, deserializes it and
 * checks its timestamps against the current time. Read clears the stored record whenever opening,
 * parsing or validation fails. IsEntitled builds on Read, and all time checks use Now, a clock
 * that never goes backward.
 */
using System.Text.Json;
using Obvora.Core.Storage;

namespace Obvora.Core.Entitlement;

public static class EntitlementStore
{
    /// <summary>
    /// Passed to both Seal and Open, so a record sealed under another domain will not open here.
    /// </summary>
    private const string Domain = "entitlement-record-v1";
    private const string Key = "entitlement_record_v1";
    private const long AllowedFutureSkewMillis = 5 * 60 * 1000;
    /// <summary>
    /// Three days, the longest span a record may cover from verification to validity end.
    /// </summary>
    private const long MaxValidityMillis = 3L * 24 * 60 * 60 * 1000;
    private static readonly long StartedAtMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static readonly long StartedAtTicks = Environment.TickCount64;
    /// <summary>
    /// Highest time Now has returned so far; it starts at the startup wall time.
    /// </summary>
    private static long _lastNow = StartedAtMillis;

    public static EntitlementRecord? Read(long? nowMillis = null)
    {
        var encoded = CoreStore.Instance.Get(Key);
        if (string.IsNullOrEmpty(encoded))
        {
            return null;
        }

        try
        {
            // A null result is handled like a corrupt record: it is cleared, so the next call does
            // not retry it.
            var payload = SealedRecord.Open(Domain, encoded);
            if (payload == null)
            {
                Clear();
                return null;
            }

            var record = JsonSerializer.Deserialize<EntitlementRecord>(payload);
            var now = nowMillis ?? Now();
            if (record == null || !IsValidRecord(record, now))
            {
                Clear();
                return null;
            }

            return record;
        }
        catch
        {
            Clear();
            return null;
        }
    }

    public static bool IsEntitled(long? nowMillis = null)
    {
        var record = Read(nowMillis);
        // Read only bounds timestamps from above, so expiry against now is checked here; a record
        // with ValidUntilMillis equal to now is already not entitled.
        return record is { Active: true } && (nowMillis ?? Now()) < record.ValidUntilMillis;
    }

    public static bool Store(DefinitiveVerification verification, long expiresAtMillis)
    {
        var record = new EntitlementRecord
        {
            Active = verification.Active,
            VerifiedAtMillis = verification.VerifiedAtMillis,
            ValidUntilMillis = verification.ValidUntilMillis,
            ExpiresAtMillis = verification.Active ? expiresAtMillis : 0,
            Source = verification.Source
        };

        var payload = JsonSerializer.Serialize(record);
        // Returns the store's own success flag, unchanged.
        return CoreStore.Instance.Set(Key, SealedRecord.Seal(Domain, payload));
    }

    public static void Clear()
    {
        CoreStore.Instance.Set(Key, null);
    }

    internal static bool IsValidRecord(EntitlementRecord record, long now)
    {
        // Example with now = N: VerifiedAt = N + 5 minutes and ValidUntil = VerifiedAt + 3 days
        // passes, while one extra millisecond on either one fails. The positive check runs first
        // and short-circuits, so the subtraction never sees a negative VerifiedAt.
        return checked(record.VerifiedAtMillis > 0
            && record.VerifiedAtMillis <= now + AllowedFutureSkewMillis
            && record.ValidUntilMillis >= record.VerifiedAtMillis
            && record.ValidUntilMillis - record.VerifiedAtMillis <= MaxValidityMillis
            && record.ValidUntilMillis <= now + MaxValidityMillis + AllowedFutureSkewMillis);
    }

    public static long Now()
    {
        // Takes the later of wall time and startup wall time plus elapsed tick time. If the system
        // clock is set back ten minutes, the tick-based term keeps time moving forward.
        long candidate = Math.Max(
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            checked(StartedAtMillis + Environment.TickCount64 - StartedAtTicks));
        long previous;
        // Compare-and-swap retries until _lastNow is raised to at least the candidate, so values
        // returned across threads never decrease.
        do
        {
            previous = Volatile.Read(ref _lastNow);
            candidate = Math.Max(candidate, previous);
        }
        while (Interlocked.CompareExchange(ref _lastNow, candidate, previous) != previous);
        return candidate;
    }

}

/// <summary>
/// Only Action is required; every other field defaults to null and is named in camelCase on the
/// wire.
/// </summary>
public sealed record ExternalAccountRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("action")] string Action,
    [property: System.Text.Json.Serialization.JsonPropertyName("email")] string? Email = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("purpose")] string? Purpose = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("challengeId")] string? ChallengeId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("otp")] string? Otp = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("cursor")] string? Cursor = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("orderNo")] string? OrderNo = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("newEmail")] string? NewEmail = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("changeId")] string? ChangeId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("oldOtp")] string? OldOtp = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("newOtp")] string? NewOtp = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("confirmScopeId")] string? ConfirmScopeId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("confirmMerge")] bool? ConfirmMerge = null);

public sealed record ExternalAccountCapabilities
{
    [System.Text.Json.Serialization.JsonPropertyName("emailChange")]
    public string? EmailChange { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("orderScope")]
    public string? OrderScope { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("scopeId")]
    public string? ScopeId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("scopePackages")]
    public List<string>? ScopePackages { get; init; }
}

public sealed record ExternalAccountOrder
{
    [System.Text.Json.Serialization.JsonPropertyName("orderNo")]
    public string? OrderNo { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("productId")]
    public string? ProductId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("amountCny")]
    public string? AmountCny { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string? Channel { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string? Status { get; init; }

    /// <summary>
    /// Non-nullable, so JSON without createdAtMillis deserializes to 0, while missing paid or
    /// expiry times stay null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("createdAtMillis")]
    public long CreatedAtMillis { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("paidAtMillis")]
    public long? PaidAtMillis { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("expiresAtMillis")]
    public long? ExpiresAtMillis { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("canRevealCode")]
    public bool CanRevealCode { get; init; }
}

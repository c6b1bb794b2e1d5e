/*
 * Validates and normalizes the JSON exchanged with an external account service. SignedField packs
 * a request into a versioned text field. Parse turns a raw HTTP reply into a Success or a Failure
 * after checking the fields that the named action needs. The remaining helpers check user input,
 * compare email-change scopes, turn deadlines into countdown seconds and merge paged order lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Obvora.Core.Crypto;

namespace Obvora.Core.Entitlement;

public static class ExternalAccountProtocol
{
    /// <summary>
    /// Inclusive upper bound for every millisecond timestamp that DateValid accepts.
    /// </summary>
    private const long MaxDateMillis = 253_402_300_799_999;
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Wraps the pattern in \A(?: )\z so that the whole value must match and a trailing newline is
    /// rejected. A null value never matches.
    /// </summary>
    private static bool Matches(string? value, string pattern) => value is not null && Regex.IsMatch(value, "\\A(?:" + pattern + ")\\z");
    /// <summary>
    /// A timestamp must be present and at most MaxDateMillis. Its minimum is 1 by default, or 0
    /// when zero is true.
    /// </summary>
    private static bool DateValid(long? value, bool zero = false) => value is { } date && date >= (zero ? 0 : 1) && date <= MaxDateMillis;
    private static bool OrderNumberValid(string? value) => Matches(value, "^SR[A-Z0-9]{8,40}$");

    /// <summary>
    /// Nulls are left out of the JSON before it is encoded as base64url behind the fixed
    /// "account:v1:" prefix.
    /// </summary>
    public static string SignedField(ExternalAccountRequest request)
        => "account:v1:" + Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(request, Options));

    public static ExternalAccountResult Parse(string action, int status, string? text)
    {
        // An empty or whitespace body, a body longer than 262,144 characters, malformed JSON and a
        // literal "null" all become the same generic failure with no retry delay.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 262_144)
            return new ExternalAccountResult.Failure("unavailable", 0);
        ExternalAccountResponse? response;
        try { response = JsonSerializer.Deserialize<ExternalAccountResponse>(text); }
        catch (JsonException) { return new ExternalAccountResult.Failure("unavailable", 0); }
        if (response is null) return new ExternalAccountResult.Failure("unavailable", 0);
        if (status is < 200 or > 299)
        {
            // A server error code is passed on only if it is 1 to 64 lowercase letters or
            // underscores. The retry delay is clamped to between 0 and one day.
            var error = Matches(response.Error, "^[a-z_]{1,64}$") ? response.Error! : "unavailable";
            return new ExternalAccountResult.Failure(error, Math.Clamp(response.RetryAfterSeconds ?? 0, 0, 86_400));
        }
        // Each action requires its own fields, and an unknown action always fails. An unverified
        // session may report an expiry of 0, but a verified one needs an email and an expiry above
        // 0.
        var valid = action switch
        {
            "status" or "logout" or "verify_email_code" or "confirm_email_change" =>
                response.Verified is not null && DateValid(response.SessionExpiresAtMillis, true) &&
                (response.Verified == true
                    ? !string.IsNullOrWhiteSpace(response.Email) && response.SessionExpiresAtMillis > 0
                    : true),
            "request_email_code" =>
                Matches(response.ChallengeId, "^[A-Za-z0-9_-]{16,128}$") && DateValid(response.ExpiresAtMillis) &&
                response.RetryAfterSeconds is >= 0 and <= 86_400,
            "orders" => response.Orders is { Count: <= 100 } && response.Orders.All(ValidOrder) &&
                response.NextCursor is null or { Length: >= 1 and <= 2048 },
            "order_code" => OrderNumberValid(response.OrderNo) &&
                ExternalEntitlementApi.NormalizeRestoreCode(response.RestoreCode) is not null,
            "request_email_change" =>
                Matches(response.ChangeId, "^[A-Za-z0-9_-]{16,128}$") && DateValid(response.ExpiresAtMillis) &&
                response.RetryAfterSeconds is >= 0 and <= 86_400 &&
                !string.IsNullOrWhiteSpace(response.OldEmail) && !string.IsNullOrWhiteSpace(response.NewEmail) &&
                response.ScopeId is { Length: > 0 and <= 128 } && response.ScopePackages is { Count: > 0 and <= 16 } &&
                response.OrderScope is "brand" or "package",
            _ => false
        };
        // A 2xx reply that also carries an error field is still treated as a failure.
        return valid && response.Error is null ? new ExternalAccountResult.Success(response) : new ExternalAccountResult.Failure("unavailable", 0);
    }

    /// <summary>
    /// The amount must have exactly two decimals, so "12.50" passes and "12.5" fails. PaidAtMillis
    /// is optional but at least 1 when present. ExpiresAtMillis is optional and may be 0.
    /// </summary>
    private static bool ValidOrder(ExternalAccountOrder? order)
        => order is not null && OrderNumberValid(order.OrderNo) && Matches(order.ProductId, "^[a-z_]{1,32}$") &&
           Matches(order.AmountCny, "^[0-9]{1,8}\\.[0-9]{2}$") && Matches(order.Channel, "^[a-z]{2,16}$") &&
           order.Status is "pending" or "paid" or "refunded" && DateValid(order.CreatedAtMillis) &&
             (order.PaidAtMillis is null || DateValid(order.PaidAtMillis)) &&
             (order.ExpiresAtMillis is null || DateValid(order.ExpiresAtMillis, true));

    public static string? EmailInput(string value)
    {
        var normalized = value.Trim();
        var length = normalized.Length;
        return length is < 3 or > 254 || !Matches(normalized, "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$")
            ? null : normalized;
    }

    public static bool ValidOtp(string? value) => Matches(value, "^[0-9]{6}$");
    public static bool CanChangeEmail(ExternalAccountCapabilities? capabilities)
        => capabilities?.EmailChange is "dual_email" &&
           SupportedScope(capabilities.ScopeId, capabilities.OrderScope, capabilities.ScopePackages);
    /// <summary>
    /// The scope id must not be blank and the packages must not repeat. "package" allows only the
    /// single listed id, and "brand" allows exactly the two listed ids in any order.
    /// </summary>
    private static bool SupportedScope(string? id, string? scope, IReadOnlyList<string>? packages)
        => !string.IsNullOrWhiteSpace(id) && packages is not null && packages.Distinct(StringComparer.Ordinal).Count() == packages.Count &&
           scope switch
           {
               "package" => packages.Count == 1 && packages[0] == "com.allatra.obvora.desktop",
               "brand" => packages.Count == 2 && packages.Contains("com.allatra.obvora.desktop") && packages.Contains("com.allatra.proxy"),
               _ => false
           };
    /// <summary>
    /// The package lists are compared after sorting, so their order does not matter. The
    /// null-forgiving operators rely on SupportedScope having already rejected null lists.
    /// </summary>
    public static bool MatchesChangeScope(ExternalAccountCapabilities capabilities, ExternalAccountResponse change)
        => CanChangeEmail(capabilities) && SupportedScope(change.ScopeId, change.OrderScope, change.ScopePackages) &&
           capabilities.ScopeId == change.ScopeId && capabilities.OrderScope == change.OrderScope &&
           capabilities.ScopePackages!.Order(StringComparer.Ordinal).SequenceEqual(change.ScopePackages!.Order(StringComparer.Ordinal));

    /// <summary>
    /// The gap is capped at one day and rounded up. For example, 1,500 ms gives 2 seconds, and
    /// anything over one day gives 86,400.
    /// </summary>
    public static long RemainingSeconds(long untilMillis, long nowMillis)
        => untilMillis <= nowMillis ? 0 : (long)Math.Ceiling(Math.Min(untilMillis - (double)nowMillis, 8.64e7) / 1000);

    /// <summary>
    /// Grouping keeps the last order with each number, so an entry from the new page replaces the
    /// one in current. The result is sorted newest first, and ties are broken by order number.
    /// </summary>
    public static IReadOnlyList<ExternalAccountOrder> MergeOrders(
        IEnumerable<ExternalAccountOrder> current, IEnumerable<ExternalAccountOrder> page)
        => current.Concat(page).GroupBy(static order => order.OrderNo).Select(static group => group.Last())
            .OrderByDescending(static order => order.CreatedAtMillis).ThenBy(static order => order.OrderNo, StringComparer.Ordinal)
            .ToList();
}

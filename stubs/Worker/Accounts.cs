// Stand-in for the Worker's account service (purchase email binding). The verification codes it
// would mail are written to the console instead. Sessions live in memory, one per device.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obvora.Core.Crypto;

namespace Worker;

/// <summary>
/// Handle decodes the base64url JSON that follows the "account:v1:" prefix and records the nonce,
/// so a repeated nonce is refused even when its action is unknown. It then dispatches on the action
/// under the one lock that guards every in-memory table. A verified six-digit code becomes a 30-day
/// session for the device, and the device's orders are bound to that email through Orders.Bind. An
/// email change needs both the old and the new address's codes and the fixed scope id.
/// </summary>
internal sealed class Accounts
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    private const int ResendSeconds = 30;
    private const string ScopeId = "obvora-desktop";
    private static readonly object Capabilities = new
    {
        emailChange = "dual_email", orderScope = "package", scopeId = ScopeId, scopePackages = new[] { "com.allatra.obvora.desktop" },
    };

    private sealed record Challenge(string DeviceId, string Email, string Code, DateTimeOffset ExpiresAt);
    private sealed record Change(string DeviceId, string OldEmail, string NewEmail, string OldCode, string NewCode, DateTimeOffset ExpiresAt);

    private readonly Lock _gate = new();
    private readonly HashSet<string> _nonces = [];
    private readonly Dictionary<string, (string Email, DateTimeOffset ExpiresAt)> _sessions = [];
    private readonly Dictionary<string, Challenge> _challenges = [];
    private readonly Dictionary<string, Change> _changes = [];
    private readonly Dictionary<string, DateTimeOffset> _lastSent = [];

    /// <summary>signedField is "account:v1:" + base64url(the request's JSON), as the program signs it.</summary>
    public IResult Handle(string deviceId, string nonce, string signedField, Orders orders)
    {
        JsonObject request;
        try
        {
            request = JsonNode.Parse(Base64Url.Decode(signedField["account:v1:".Length..]))!.AsObject();
        }
        catch (Exception)
        {
            return Error("unavailable", 400);
        }
        string? Field(string name) => request[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            if (!_nonces.Add(nonce))
            {
                return Error("account_request_replayed", 409);
            }
            var session = _sessions.TryGetValue(deviceId, out var s) && s.ExpiresAt > now ? s : ((string Email, DateTimeOffset ExpiresAt)?)null;
            switch (Field("action"))
            {
                case "status":
                    return State(session, orders.Of(deviceId, session?.Email).Count);
                case "logout":
                    _sessions.Remove(deviceId);
                    return State(null, 0);
                case "request_email_code":
                {
                    var email = Field("email")?.Trim().ToLowerInvariant() ?? "";
                    if (!email.Contains('@') || email.Length > 254)
                    {
                        return Error("invalid_email", 400);
                    }
                    if (_lastSent.TryGetValue(deviceId + " " + email, out var last) && now - last < TimeSpan.FromSeconds(ResendSeconds))
                    {
                        return Error("email_rate_limited", 429, ResendSeconds - (int)(now - last).TotalSeconds);
                    }
                    _lastSent[deviceId + " " + email] = now;
                    var id = NewId();
                    var challenge = new Challenge(deviceId, email, NewCode(), now + CodeLifetime);
                    _challenges[id] = challenge;
                    Console.WriteLine($"mail to {email}: your verification code is {challenge.Code}");
                    return Results.Json(new { challengeId = id, expiresAtMillis = challenge.ExpiresAt.ToUnixTimeMilliseconds(), retryAfterSeconds = ResendSeconds });
                }
                case "verify_email_code":
                {
                    if (!_challenges.TryGetValue(Field("challengeId") ?? "", out var challenge) || challenge.DeviceId != deviceId
                        || challenge.ExpiresAt <= now || challenge.Code != Field("otp"))
                    {
                        return Error("email_code_invalid_or_expired", 400);
                    }
                    _challenges.Remove(Field("challengeId")!);
                    _sessions[deviceId] = (challenge.Email, now + SessionLifetime);
                    orders.Bind(deviceId, challenge.Email);
                    return State(_sessions[deviceId], orders.Of(deviceId, challenge.Email).Count);
                }
                case "orders":
                    return session is null
                        ? Error("account_session_required", 401)
                        : Results.Json(new { orders = orders.Of(deviceId, session.Value.Email).Take(100).Select(o => o.Row()) });
                case "order_code":
                    return session is null
                        ? Error("account_session_required", 401)
                        : orders.Of(deviceId, session.Value.Email).Any(o => o.OrderNo == Field("orderNo"))
                            ? Error("order_code_unavailable", 409)
                            : Error("order_not_found", 404);
                case "request_email_change":
                {
                    if (session is null)
                    {
                        return Error("account_session_required", 401);
                    }
                    var newEmail = Field("newEmail")?.Trim().ToLowerInvariant() ?? "";
                    if (!newEmail.Contains('@'))
                    {
                        return Error("invalid_email", 400);
                    }
                    if (newEmail == session.Value.Email)
                    {
                        return Error("change_email_same", 400);
                    }
                    var id = NewId();
                    var change = new Change(deviceId, session.Value.Email, newEmail, NewCode(), NewCode(), now + CodeLifetime);
                    _changes[id] = change;
                    Console.WriteLine($"mail to {change.OldEmail}: your verification code is {change.OldCode}");
                    Console.WriteLine($"mail to {change.NewEmail}: your verification code is {change.NewCode}");
                    return Results.Json(new
                    {
                        changeId = id, expiresAtMillis = change.ExpiresAt.ToUnixTimeMilliseconds(), retryAfterSeconds = ResendSeconds,
                        oldEmail = change.OldEmail, newEmail = change.NewEmail,
                        scopeId = ScopeId, scopePackages = new[] { "com.allatra.obvora.desktop" }, orderScope = "package",
                    });
                }
                case "confirm_email_change":
                {
                    if (session is null)
                    {
                        return Error("account_session_required", 401);
                    }
                    if (Field("confirmScopeId") != ScopeId)
                    {
                        return Error("email_change_scope_changed", 409);
                    }
                    if (!_changes.TryGetValue(Field("changeId") ?? "", out var change) || change.DeviceId != deviceId || change.ExpiresAt <= now
                        || change.OldCode != Field("oldOtp") || change.NewCode != Field("newOtp"))
                    {
                        return Error("email_change_invalid_or_expired", 400);
                    }
                    _changes.Remove(Field("changeId")!);
                    _sessions[deviceId] = (change.NewEmail, now + SessionLifetime);
                    orders.Bind(deviceId, change.NewEmail);
                    return State(_sessions[deviceId], orders.Of(deviceId, change.NewEmail).Count, ScopeId);
                }
                default:
                    return Error("unavailable", 400);
            }
        }
    }

    /// <summary>The session's state; a confirmed email change also carries the scope it confirmed.</summary>
    private static IResult State((string Email, DateTimeOffset ExpiresAt)? session, int boundOrders, string? scopeId = null) =>
        session is { } s
            ? Results.Json(new { verified = true, email = s.Email, sessionExpiresAtMillis = s.ExpiresAt.ToUnixTimeMilliseconds(), boundOrders, capabilities = Capabilities, scopeId })
            : Results.Json(new { verified = false, sessionExpiresAtMillis = 0L, capabilities = Capabilities });

    private static IResult Error(string code, int status, int retryAfterSeconds = 0) =>
        Results.Json(new { error = code, retryAfterSeconds }, statusCode: status);

    private static string NewId() => Base64Url.Encode(RandomNumberGenerator.GetBytes(18));

    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
}

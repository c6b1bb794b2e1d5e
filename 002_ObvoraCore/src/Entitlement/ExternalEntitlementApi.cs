/*
 * Client for the external entitlement Worker: it signs each request with the installation key,
 * sends it to the configured HTTPS hosts in order, and turns the replies into typed results.
 * Account, catalog, order-creation and purchased-code calls read the raw reply themselves.
 * Entitlement query, redeem and order status go through ExecuteAsync, which keeps the request
 * nonce and hash so the signed reply can be checked against them. Every send goes through
 * SendOnAnyHostAsync and then SendWithDirectFallbackAsync. Failures come back as null, Unreachable
 * or Failed results rather than exceptions, except when the caller's own token cancels. The shared
 * instance also keeps the last order rejection and a one-hour catalog cache in the core store.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Obvora.Core.Identity;
using Obvora.Core.Payment;
using Obvora.Core.Storage;
using ServiceLib.Common;

namespace Obvora.Core.Entitlement;

/// Account, redemption, catalog and order calls over the external Worker API, each signed
/// with the installation key.
///
/// Signed responses are only returned after the Worker signature, domain and nonce checks,
/// under the `external_worker` source, against the signing key taken from the app secrets.
public sealed class ExternalEntitlementApi
{
    /// <summary>
    /// When a handler is passed in, both clients wrap that same handler, so the direct retry also
    /// goes through it. With no handler, the direct client is a separate proxy-free
    /// SocketsHttpHandler. The device id falls back to DeviceIdentity.DeviceId() and is fixed for
    /// the life of the instance.
    /// </summary>
    public ExternalEntitlementApi(AppSecrets secrets, HttpMessageHandler? handler = null, string? deviceId = null)
    {
        _secrets = secrets;
        _client = handler is null ? new HttpClient() : new HttpClient(handler);
        // Each SendAsync gets its own 10-second limit. A timeout surfaces as TaskCanceledException
        // while the caller's token is still live, and the retry filters below treat that as an
        // unreachable host.
        _client.Timeout = TimeSpan.FromSeconds(10);
        // Reachability fallback needs an independent path: VPN system-proxy mode makes the
        // default HttpClient dial the very proxy that refused us.
        _directClient = handler is null
            ? new HttpClient(new SocketsHttpHandler { UseProxy = false })
            : _client;
        _directClient.Timeout = TimeSpan.FromSeconds(10);
        _deviceId = deviceId ?? DeviceIdentity.DeviceId();
    }

    public async Task<ExternalAccountResult> AccountAsync(
        ExternalAccountRequest request,
        CancellationToken ct = default)
    {
        var signedField = ExternalAccountProtocol.SignedField(request);
        var nonce = ExternalEntitlementProtocol.NewRequestNonce();
        var hash = ExternalEntitlementProtocol.RequestHash(signedField, _deviceId);
        // AccountAsync is the only method that authorizes through the AccountAuthorize property;
        // the other methods call InstallationKey.Authorize directly. A null authorization means
        // nothing can be signed, so no request is sent.
        var authorization = AccountAuthorize("external", nonce, hash);
        if (authorization == null)
            return new ExternalAccountResult.Failure("unavailable", 0);

        try
        {
            // A non-success status does not throw from HttpClient, so 4xx and 5xx replies reach
            // ExternalAccountProtocol.Parse along with their status code. Only transport failures
            // move on to another host or end up in the catch.
            using var response = await SendOnAnyHostAsync(baseUrl => BuildPost(
                baseUrl,
                AccountPath,
                Body(nonce, false, authorization, signedField)), ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            // The signed field goes out in the body's code slot, and the same field, hashed with
            // the device id, was what the installation key signed.
            return ExternalAccountProtocol.Parse(request.Action, (int)response.StatusCode, text);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Status 0 marks a reply that never arrived, as opposed to a real HTTP status. The
            // exception filter lets cancellation by the caller's own token propagate and absorbs
            // everything else, timeouts included.
            return new ExternalAccountResult.Failure("unavailable", 0);
        }
    }
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the shared instance once, on first access, even
    /// when several threads race for it.
    /// </summary>
    public static ExternalEntitlementApi Instance => _instance.Value;

    /// <summary>
    /// Each path is appended directly to a base URL that has already had its trailing slash
    /// removed.
    /// </summary>
    public const string AccountPath = "/v1/external/account";
    public const string EntitlementPath = "/v1/external/entitlement";
    public const string RedeemPath = "/v1/external/redeem";
    public const string CatalogPath = "/v1/external/catalog";
    public const string OrderPath = "/v1/external/orders";
    public const string OrderStatusPath = "/v1/external/orders/status";
    public const string CodesPath = "/v1/external/codes";
    /// <summary>
    /// Key id and source are passed to ResultForVerifiedPayload on every signed reply, so a reply
    /// signed under any other key id or source fails verification.
    /// </summary>
    public const string KeyId = "worker-2026-08";
    public const string Source = "external_worker";
    private const string InstallProduct = "com.allatra.obvora.desktop";

    /// <summary>
    /// Order numbers are "SR", then 8 digits, then 10 characters from A–Z and 2–9. Lowercase
    /// letters and the digits 0 and 1 fail the pattern.
    /// </summary>
    private static readonly Regex OrderNoPattern = new("^SR\\d{8}[A-Z2-9]{10}$");
    /// <summary>
    /// The restore-code patterns share one alphabet; see NormalizeRestoreCode for how the bare form
    /// is hyphenated.
    /// </summary>
    private static readonly Regex RestoreCodePattern = new("^[A-Z2-9]{4}(-[A-Z2-9]{4}){3}$");
    private static readonly Regex BareCodePattern = new("^[A-Z2-9]{16}$");
    private static readonly Regex ProductIdPattern = new("^[a-z_]{1,32}$");
    /// <summary>
    /// Prices need exactly two decimals and at most seven whole digits, so "19.90" passes while
    /// "19.9" and "19" are rejected.
    /// </summary>
    private static readonly Regex PricePattern = new("^\\d{1,7}\\.\\d{2}$");
    private static readonly Regex ChannelPattern = new("^[a-z]{2,16}$");
    /// <summary>
    /// Server error codes must match this pattern before ExecuteAsync hands them to a caller; a
    /// code that fails it is treated as an unusable reply.
    /// </summary>
    private static readonly Regex ErrorCodePattern = new("^[a-z0-9_]{1,64}$");

    private static readonly Lazy<ExternalEntitlementApi> _instance =
        new(() => new ExternalEntitlementApi(AppSecrets.Instance, null, null));

    private readonly AppSecrets _secrets;
    private readonly HttpClient _client;
    private readonly HttpClient _directClient;
    private readonly string _deviceId;
    /// <summary>
    /// Defaults to InstallationKey.Authorize; an init-only setter lets a different authorizer be
    /// supplied when the instance is constructed.
    /// </summary>
    internal Func<string, string, string, InstallationAuthorization?> AccountAuthorize { get; init; }
        = InstallationKey.Authorize;

    // Override of the configured base URLs for local development; always null in this build.
    internal static string? DevBaseUrlOverride => null;

    /// <summary>
    /// This public key checks every signed envelope in ExecuteAsync.
    /// </summary>
    internal string SigningPublicKey => _secrets.SubscriptionBackupSigningPublicKey;

    // HTTPS only. Falls back to the subscription backup host when no HTTPS host is configured.
    public IReadOnlyList<string> BaseUrls
    {
        get
        {
            var over = DevBaseUrlOverride;
            if (!string.IsNullOrEmpty(over))
                return [over.TrimEnd('/')];

            var urls = _secrets.ExternalApiBaseUrls.Split(',')
                .Select(u => u.Trim().TrimEnd('/'))
                .Where(u => u.StartsWith("https://", StringComparison.Ordinal))
                .ToList();
            // The backup URL is not checked for HTTPS. If it is plain HTTP,
            // SendWithDirectFallbackAsync skips the direct retry for it.
            return urls.Count > 0 ? urls : [_secrets.SubscriptionApiBackupBaseUrl.TrimEnd('/')];
        }
    }

    /// Status-only reconcile probe. The Worker serves the current DefinitiveV1
    /// for the caller's entitlement; nil means unreachable or a signed envelope
    /// failed verification — the caller must leave local state as the
    /// signature gate did.
    public async Task<DefinitiveVerification?> QueryAsync(
        bool includePremiumNodes,
        long nowMillis,
        CancellationToken ct = default)
    {
        var nonce = ExternalEntitlementProtocol.NewRequestNonce();
        // This fixed field has to match what the Worker signs for this path: the same hash feeds
        // both Authorize and the verification in ExecuteAsync.
        var hash = ExternalEntitlementProtocol.RequestHash("external:entitlement", _deviceId);
        var authorization = InstallationKey.Authorize("external", nonce, hash);
        if (authorization == null)
            return null;

        try
        {
            var outcome = await ExecuteAsync(
                EntitlementPath,
                Body(nonce, includePremiumNodes, authorization, null),
                nonce,
                hash,
                authorization.KeyHash,
                nowMillis,
                ct);
            // A refusal from the server and a verification failure both return null. Only the log
            // line tells them apart.
            if (outcome.ErrorCode is { } serverCode)
                Logging.SaveLog("Obvora: entitlement query refused: " + serverCode);
            else if (outcome.Verification == null)
                Logging.SaveLog("Obvora: entitlement response failed verification");

            return outcome.Verification;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logging.SaveLog("Obvora.ExternalEntitlementApi.query", e);
            return null;
        }
    }

    /// Activate a code — the one workflow with its own result taxonomy
    /// (`ExternalRedeemOutcome`). An unreachable attempt is `Unreachable` so the
    /// caller keeps the sheet open for an offline-safe retry.
    public async Task<ExternalRedeemOutcome> RedeemAsync(
        string code,
        bool includePremiumNodes,
        long nowMillis,
        CancellationToken ct = default)
    {
        var nonce = ExternalEntitlementProtocol.NewRequestNonce();
        // Only the hash of the code and device id is signed, but the raw code still goes in the
        // body. The hash is the value the reply is checked against.
        var signedField = ExternalEntitlementProtocol.RequestHash(code, _deviceId);
        var authorization = InstallationKey.Authorize("external", nonce, signedField);
        if (authorization == null)
            return new ExternalRedeemOutcome.Unreachable();

        Exchange outcome;
        try
        {
            outcome = await ExecuteAsync(
                RedeemPath,
                Body(nonce, includePremiumNodes, authorization, code),
                nonce,
                signedField,
                authorization.KeyHash,
                nowMillis,
                ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logging.SaveLog("Obvora.ExternalEntitlementApi.redeem", e);
            return new ExternalRedeemOutcome.Unreachable();
        }

        // The checks run in order: server refusal, then failed verification, then inactive grant.
        // A correctly signed reply whose grant is not active is reported as code_expired.
        if (outcome.ErrorCode is { } serverCode)
            return new ExternalRedeemOutcome.Rejected(serverCode);
        if (outcome.Verification == null)
            return new ExternalRedeemOutcome.Rejected("invalid_response");
        if (!outcome.Verification.Active)
            return new ExternalRedeemOutcome.Rejected("code_expired");

        // The expiry given to Granted comes from the raw payload. OrderStatusAsync, by contrast,
        // reads its expiry from the verification for refunds.
        return new ExternalRedeemOutcome.Granted(outcome.Verification, outcome.ExpiresAtMillis);
    }

    /// The unauthenticated plans catalog, cached for one hour in the core store.
    /// Returns null when neither the cache nor any host yields a usable catalog.
    public async Task<ExternalCatalog?> CatalogAsync(CancellationToken ct = default)
    {
        // A cache hit returns without any network call; see CachedCatalog for what counts as a
        // hit.
        var cached = CachedCatalog();
        if (cached != null)
            return cached;

        // Same host fallback order as every other request to the gateway.
        try
        {
            using var response = await SendOnAnyHostAsync(
                baseUrl => new HttpRequestMessage(HttpMethod.Get, baseUrl + CatalogPath), ct);
            // A non-success reply returns null without touching the cache, so the next call tries
            // the network again.
            if (!response.IsSuccessStatusCode)
                return null;

            var text = await response.Content.ReadAsStringAsync(ct);
            var catalog = ParseCatalog(text);
            if (catalog != null)
            {
                // The raw text is cached only after it parses into a usable catalog, and it is
                // parsed again on every read. The stored timestamp uses the same clock
                // CachedCatalog compares against.
                CoreStore.Instance.Set(CatalogCacheKey, text);
                CoreStore.Instance.Set(CatalogCachedAtKey, EntitlementStore.Now());
            }

            return catalog;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logging.SaveLog("Obvora.ExternalEntitlementApi.catalog", e);
            return null;
        }
    }

    /// Why the last checkout was refused by the Worker; set when CreateOrderAsync
    /// returns null after a non-success response.
    public OrderRejection? LastOrderRejection { get; private set; }

    /// <summary>
    /// RetryAfterSeconds is 0 when the reply had no retry hint; Message is null when the reply had
    /// no message.
    /// </summary>
    public sealed record OrderRejection(string Code, int RetryAfterSeconds, string? Message);

    private static OrderRejection? ParseRejection(string text)
    {
        // Oversized or blank bodies are refused before parsing, as with every other response.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxResponseChars)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Without a string "error" property the reply gives no rejection at all, so
            // LastOrderRejection stays null.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error", out var errorEl)
                || errorEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            // The retry hint is clamped to between 0 and 86400 seconds, one day. A value of 90000
            // becomes 86400 and -5 becomes 0; a missing or non-integer value gives 0.
            var retry = doc.RootElement.TryGetProperty("retryAfterSeconds", out var retryEl)
                && retryEl.TryGetInt32(out var seconds)
                ? Math.Clamp(seconds, 0, 86400)
                : 0;
            var message = doc.RootElement.TryGetProperty("message", out var messageEl)
                && messageEl.ValueKind == JsonValueKind.String
                ? messageEl.GetString()
                : null;
            return new OrderRejection(errorEl.GetString() ?? "", retry, message);
        }
        catch
        {
            return null;
        }
    }

    /// Create an order for a catalog ProductId (dual-signed, like redeem).
    /// Null = refused by the Worker (see LastOrderRejection) or unreachable.
    public async Task<ExternalOrder?> CreateOrderAsync(
        string productId,
        string channel,
        bool includePremiumNodes,
        CancellationToken ct = default)
    {
        // This is cleared first, so a later success, a malformed reply or an unreachable host
        // never leaves an older rejection in place.
        LastOrderRejection = null;
        // The signed field ties the signature to this exact product and channel. Changing either
        // one means the hash no longer matches what was signed.
        var signedField = "order:" + productId + ":" + channel;
        var nonce = ExternalEntitlementProtocol.NewRequestNonce();
        var hash = ExternalEntitlementProtocol.RequestHash(signedField, _deviceId);
        var auth = InstallationKey.Authorize("external", nonce, hash);
        if (auth == null)
            return null;

        try
        {
            using var response = await SendOnAnyHostAsync(
                baseUrl => BuildPost(baseUrl, OrderPath, Body(nonce, includePremiumNodes, auth, signedField)),
                ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // A rejection is recorded only for a non-success status. The parse can still yield
                // null here if the body has no error string.
                LastOrderRejection = ParseRejection(text);
                return null;
            }
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxResponseChars)
                return null;

            using var doc = JsonDocument.Parse(text);
            var orderNo = Str(doc.RootElement, "orderNo");
            var payUrl = Str(doc.RootElement, "payUrl");
            var amount = Str(doc.RootElement, "amountCny");
            // The order number must match the pattern and the pay URL must be HTTPS. The amount is
            // taken as given and becomes "" when missing.
            if (orderNo == null || !OrderNoPattern.IsMatch(orderNo) ||
                payUrl == null || !payUrl.StartsWith("https://", StringComparison.Ordinal))
                return null;

            return new ExternalOrder(orderNo, payUrl, amount ?? "")
            {
                PayBases = Strings(doc.RootElement, "payBases"),
            };
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logging.SaveLog("Obvora.ExternalEntitlementApi.order", e);
            return null;
        }
    }

    /// Status-only poll for an order. Paid resolves to a verified-and-gated
    /// entitlement plus the order's own restore code — the caller still feeds
    /// that code through RedeemAsync for device binding and promotion.
    public async Task<ExternalOrderStatus> OrderStatusAsync(
        string orderNo,
        bool includePremiumNodes,
        long nowMillis,
        CancellationToken ct = default)
    {
        // A malformed order number is refused locally, before any key use or network call.
        if (!OrderNoPattern.IsMatch(orderNo))
            return new ExternalOrderStatus.Failed("invalid_order_request");

        var signedField = "order_status:" + orderNo;
        var nonce = ExternalEntitlementProtocol.NewRequestNonce();
        var hash = ExternalEntitlementProtocol.RequestHash(signedField, _deviceId);
        var authorization = InstallationKey.Authorize("external", nonce, hash);
        if (authorization == null)
            return new ExternalOrderStatus.Unreachable();

        Exchange outcome;
        try
        {
            outcome = await ExecuteAsync(
                OrderStatusPath,
                Body(nonce, includePremiumNodes, authorization, signedField),
                nonce,
                hash,
                authorization.KeyHash,
                nowMillis,
                ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logging.SaveLog("Obvora.ExternalEntitlementApi.orderStatus", e);
            return new ExternalOrderStatus.Unreachable();
        }

        // The checks run in this order. A refund is reported on verification alone, before any
        // Active check, while a paid status also needs an active grant.
        if (outcome.ErrorCode is { } serverCode)
            return new ExternalOrderStatus.Failed(serverCode);
        // ExecuteAsync's success path always sets Payload, so a null here can only come from an
        // error exchange, which the check above has already returned.
        if (outcome.Payload == null)
            return new ExternalOrderStatus.Unreachable();
        if (outcome.Verification == null)
            return new ExternalOrderStatus.Failed("invalid_response");
        if (outcome.Payload.OrderStatus == "refunded")
        {
            return new ExternalOrderStatus.Refunded(
                outcome.Verification,
                outcome.Verification.ExpiresAtMillis);
        }
        if (outcome.Payload.OrderStatus == "pending")
            return new ExternalOrderStatus.Pending();

        // The signature alone is not enough to trust a `paid` leg — it must also be a live
        // grant.
        if (outcome.Payload.OrderStatus != "paid" || !outcome.Verification.Active)
            return new ExternalOrderStatus.Failed("invalid_response");

        return new ExternalOrderStatus.Paid(
            outcome.Verification,
            NormalizeRestoreCode(outcome.Payload.RestoreCode),
            outcome.Payload.ExpiresAtMillis);
    }

    /// Restore codes on file for this installation. The response itself bears no
    /// signature, so only the code and its bound order number are consumed, and
    /// anything malformed is dropped here. A failure returns null.
    public async Task<IReadOnlyList<ExternalPurchasedCode>?> PurchasedCodesAsync(
        CancellationToken ct = default)
    {
        var nonce = ExternalEntitlementProtocol.NewRequestNonce();
        var hash = ExternalEntitlementProtocol.RequestHash("external:codes", _deviceId);
        var auth = InstallationKey.Authorize("external", nonce, hash);
        if (auth == null)
            return null;

        try
        {
            using var response = await SendOnAnyHostAsync(
                baseUrl => BuildPost(baseUrl, CodesPath, Body(nonce, false, auth, "external:codes")),
                ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode
                || string.IsNullOrWhiteSpace(text)
                || text.Length > MaxResponseChars)
            {
                return null;
            }

            using var doc = JsonDocument.Parse(text);
            // A reply without a "codes" array is a failure (null), while an array whose rows all
            // fail validation gives an empty list.
            if (!doc.RootElement.TryGetProperty("codes", out var codes)
                || codes.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var rows = new List<ExternalPurchasedCode>();
            foreach (var row in codes.EnumerateArray())
            {
                var orderNo = Str(row, "orderNo");
                var productId = Str(row, "productId");
                var restore = NormalizeRestoreCode(Str(row, "restoreCode"));
                // Optional: rows without the field carry no timestamp.
                var paidAt = row.TryGetProperty("paidAtMillis", out var paidAtEl)
                             && paidAtEl.TryGetInt64(out var paidAtValue)
                    ? paidAtValue
                    : 0L;
                // Rows whose order number, product id or restore code fail validation are skipped
                // silently instead of failing the whole list.
                if (orderNo != null && OrderNoPattern.IsMatch(orderNo)
                    && restore != null
                    && productId != null && ProductIdPattern.IsMatch(productId))
                {
                    rows.Add(new ExternalPurchasedCode(orderNo, productId, restore, paidAt));
                }
            }

            return rows;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Logging.SaveLog("Obvora.ExternalEntitlementApi.codes", e);
            return null;
        }
    }

    /// <summary>
    /// An Exchange has either an ErrorCode, from a 4xx refusal, or a Payload with its Verification
    /// result; Verification is null when the signature checks fail.
    /// </summary>
    private sealed record Exchange(
        DefinitiveVerification? Verification,
        string? ErrorCode,
        long ExpiresAtMillis,
        ExternalEntitlementResponse? Payload = null);

    private async Task<Exchange> ExecuteAsync(
        string path,
        object body,
        string nonce,
        string hash,
        string installationKeyHash,
        long nowMillis,
        CancellationToken ct)
    {
        using var response = await SendOnAnyHostAsync(baseUrl => BuildPost(baseUrl, path, body), ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // An empty or oversized body throws even on error statuses, so callers see it as
        // unreachable, not as a refusal.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxResponseChars)
            throw new IOException($"Unusable response body ({(int)response.StatusCode})");

        if (!response.IsSuccessStatusCode)
        {
            string? serverCode = null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                serverCode = Str(doc.RootElement, "error");
            }
            catch
            {
                // fall through
            }

            // Only a 4xx status with a well-formed error code becomes a refusal. A 5xx, or a 4xx
            // with no valid code, throws, and the calling method reports that as unreachable.
            if (serverCode is { } code
                && ErrorCodePattern.IsMatch(code)
                && (int)response.StatusCode is >= 400 and <= 499)
            {
                return new Exchange(null, code, 0);
            }

            throw new IOException($"HTTP {(int)response.StatusCode}");
        }

        // A JSON null body deserializes to null and is also treated as an unusable reply.
        var payload = JsonSerializer.Deserialize<ExternalEntitlementResponse>(text)
                      ?? throw new IOException("Empty payload");

        // Nonce and hash are the exact values that were signed for this request, so verification
        // binds the reply to this request.
        return new Exchange(
            ExternalEntitlementProtocol.ResultForVerifiedPayload(
                payload,
                KeyId,
                nonce,
                hash,
                InstallProduct,
                installationKeyHash,
                _deviceId,
                SigningPublicKey,
                Source,
                nowMillis),
            null,
            payload.ExpiresAtMillis,
            payload);
    }

    /// <summary>
    /// The two shapes differ only in the trailing code property, which is left out when code is
    /// null. Property names serialize exactly as written.
    /// </summary>
    private object Body(
        string nonce,
        bool includePremiumNodes,
        InstallationAuthorization auth,
        string? code) =>
        code == null
            ? new
            {
                nonce,
                installProduct = InstallProduct,
                includePremiumNodes,
                installationPublicKey = auth.PublicKey,
                installationSignature = auth.Signature,
                deviceId = _deviceId,
            }
            : new
            {
                nonce,
                installProduct = InstallProduct,
                includePremiumNodes,
                installationPublicKey = auth.PublicKey,
                installationSignature = auth.Signature,
                deviceId = _deviceId,
                code,
            };

    /// <summary>
    /// The path is joined to the base URL by plain string concatenation, which is why BaseUrls
    /// strips trailing slashes.
    /// </summary>
    private static HttpRequestMessage BuildPost(string baseUrl, string path, object body) => new(HttpMethod.Post, baseUrl + path)
    {
        Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json"),
    };

    /// Primary host first; any network-layer failure falls through to the next host. Signatures
    /// stay the trust boundary — every host signs the identical envelope, so failover cannot
    /// be abused to accept a forged response.
    private async Task<HttpResponseMessage> SendOnAnyHostAsync(
        Func<string, HttpRequestMessage> factory,
        CancellationToken ct)
    {
        Exception? last = null;
        // Hosts are tried one after another and the first response of any status wins. A 5xx from
        // the primary host is returned as it is and does not move on to the next host.
        foreach (var baseUrl in BaseUrls)
        {
            try
            {
                return await SendWithDirectFallbackAsync(factory, baseUrl, ct);
            }
            catch (Exception e) when ((e is HttpRequestException or IOException or TaskCanceledException)
                                      && !ct.IsCancellationRequested)
            {
                Logging.SaveLog($"Obvora: external host unreachable, trying the next one: {baseUrl} ({e.Message})");
                last = e;
            }
        }

        // With an empty host list there is no last exception, so the fixed "No external host
        // configured" IOException is thrown.
        throw last ?? new IOException("No external host configured");
    }

    private async Task<HttpResponseMessage> SendWithDirectFallbackAsync(
        Func<string, HttpRequestMessage> factory,
        string baseUrl,
        CancellationToken ct)
    {
        try
        {
            // The factory builds a fresh request for each attempt, because an HttpRequestMessage
            // cannot be sent twice and Decorate adds headers to it.
            return await _client.SendAsync(Decorate(factory(baseUrl)), ct);
        }
        catch (Exception e) when ((e is HttpRequestException or IOException or TaskCanceledException
                                    or SocketException)
                                   && !ct.IsCancellationRequested
                                   && baseUrl.StartsWith("https://"))
        {
            Logging.SaveLog($"Obvora: default route failed, retrying direct: {baseUrl} ({e.Message})");
            // The direct retry has its own 10-second limit. With two hosts that are both
            // unreachable, a call can make four sends and take about 40 seconds before it fails.
            return await _directClient.SendAsync(Decorate(factory(baseUrl)), ct);
        }
    }

    private static HttpRequestMessage Decorate(HttpRequestMessage request)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // TryAddWithoutValidation skips header-value format checks for these custom headers.
        request.Headers.TryAddWithoutValidation("X-App-Version-Code", ProductInfo.VersionCode.ToString());
        request.Headers.TryAddWithoutValidation("X-App-Version-Name", ProductInfo.VersionName);
        request.Headers.TryAddWithoutValidation("X-App-Distribution", "desktop");
        request.Headers.TryAddWithoutValidation("X-App-Brand", "obvora");
        return request;
    }

    private const string CatalogCacheKey = "external_catalog_cache_v1";
    private const string CatalogCachedAtKey = "external_catalog_cached_at_v1";
    /// <summary>
    /// At 3,600,000 ms a catalog cached at time T is served until T plus 59 minutes 59 seconds;
    /// from T plus 60 minutes it is fetched again.
    /// </summary>
    private const long CatalogCacheTtlMillis = 3_600_000;
    /// <summary>
    /// The limit counts characters of the decoded string, not bytes, and the whole body has already
    /// been read by this point.
    /// </summary>
    private const int MaxResponseChars = 262_144;

    /// The Worker's `catalog` JSON body → validated plans and channels. Null when
    /// the body is malformed or either list ends up empty.
    internal static ExternalCatalog? ParseCatalog(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxResponseChars)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var plans = new List<ExternalPlanPrice>();
            if (doc.RootElement.TryGetProperty("plans", out var plansEl)
                && plansEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var plan in plansEl.EnumerateArray())
                {
                    var productId = Str(plan, "productId");
                    var priceCny = Str(plan, "priceCny");
                    var days = plan.TryGetProperty("days", out var daysEl) && daysEl.TryGetInt32(out var daysVal)
                        ? daysVal
                        : 0;
                    // A plan is kept only when its id and price match their patterns and its day
                    // count is positive; other plans are skipped without failing the catalog.
                    if (productId != null && ProductIdPattern.IsMatch(productId)
                        && priceCny != null && PricePattern.IsMatch(priceCny)
                        && days > 0)
                    {
                        plans.Add(new ExternalPlanPrice(productId, days, priceCny));
                    }
                }
            }
            var channels = new List<string>();
            if (doc.RootElement.TryGetProperty("channels", out var channelsEl)
                && channelsEl.ValueKind == JsonValueKind.Array)
            {
                channels.AddRange(channelsEl.EnumerateArray()
                    .Where(c => c.ValueKind == JsonValueKind.String)
                    .Select(c => c.GetString()!)
                    .Where(c => ChannelPattern.IsMatch(c)));
            }
            // After filtering, an empty plan list or an empty channel list makes the whole catalog
            // unusable.
            if (plans.Count == 0 || channels.Count == 0)
                return null;

            return new ExternalCatalog(plans, channels)
            {
                PayBases = Strings(doc.RootElement, "payBases"),
            };
        }
        catch
        {
            return null;
        }
    }

    private static ExternalCatalog? CachedCatalog()
    {
        // A stored time of 0 or less counts as never cached. A negative age, meaning the clock
        // went backwards, also forces a refetch.
        var at = CoreStore.Instance.GetLong(CatalogCachedAtKey);
        var age = EntitlementStore.Now() - at;
        if (at <= 0 || age < 0 || age >= CatalogCacheTtlMillis)
            return null;
        var text = CoreStore.Instance.Get(CatalogCacheKey);
        if (text == null)
            return null;
        var catalog = ParseCatalog(text);
        if (catalog == null)
            return null;
        // A cached body without a payBases array is treated as a miss and fetched again, although
        // ParseCatalog itself accepts such a body.
        using var doc = JsonDocument.Parse(text);
        if (!doc.RootElement.TryGetProperty("payBases", out var payBases)
            || payBases.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        return catalog;
    }

    /// Accepts `XXXX-XXXX-XXXX-XXXX` as is and hyphenates the bare 16-character
    /// form into it. Anything else → null, so a bad value can never reach
    /// activation or a retry.
    internal static string? NormalizeRestoreCode(string? raw)
    {
        if (raw == null)
            return null;
        // An already hyphenated code is returned unchanged. A bare code such as ABCD2345EFGH6789
        // becomes ABCD-2345-EFGH-6789. Lowercase input or the wrong length gives null.
        if (RestoreCodePattern.IsMatch(raw))
            return raw;
        if (BareCodePattern.IsMatch(raw))
        {
            return string.Join("-", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 4, 4)));
        }
        return null;
    }

    /// <summary>
    /// Returns an empty list when the element is not an object or the property is not an array.
    /// Non-string entries are dropped before the rest go to PayGatewaySelection.Normalize.
    /// </summary>
    private static List<string> Strings(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object
            || !el.TryGetProperty(name, out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return PayGatewaySelection.Normalize(arr.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!));
    }

    /// <summary>
    /// Gives null for a non-object element, a missing property, or a value that is not a string, so
    /// a number such as {"orderNo":123} reads as null.
    /// </summary>
    private static string? Str(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
}

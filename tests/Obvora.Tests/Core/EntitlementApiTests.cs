/*
 * Each test builds an ExternalEntitlementApi whose HTTP handler passes the request path and the
 * parsed JSON body to a lambda, so a test scripts the Worker's answer per path. Signed answers use
 * a fresh RSA key whose public half is given to the API as the backup signing key, so a test
 * controls which signatures verify. The tests check that a signature made for a different request
 * hash is refused, and that error bodies map to refusal types. They also check that malformed rows
 * are dropped and that a 502 answer counts as unreachable.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obvora.Core;
using Obvora.Core.Crypto;
using Obvora.Core.Entitlement;
using Obvora.Core.Identity;

namespace Obvora.Tests.Core;

/// <summary>The Worker calls against an in-process answerer; entitlement answers are signed with a key this test makes.</summary>
public class EntitlementApiTests
{
    /// <summary>
    /// Both Signed and the API get this id, so the request hash computed on each side uses the same
    /// device.
    /// </summary>
    private static readonly string DeviceId = Base64Url.Sha256("test-device");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test signs with its own key.
    /// </summary>
    private readonly RSA _signer = RSA.Create(2048);

    /// <summary>
    /// The handler gives an empty object when a request has no content, and the handler is returned
    /// through out so a test can read the requests that were sent.
    /// </summary>
    private ExternalEntitlementApi Api(Func<string, JsonObject, HttpResponseMessage> respond, out StubHandler handler)
    {
        var secrets = new AppSecrets
        {
            SubscriptionApiBackupBaseUrl = "https://worker.test",
            SubscriptionBackupSigningPublicKey = Convert.ToBase64String(_signer.ExportSubjectPublicKeyInfo()),
        };
        handler = new StubHandler(request =>
        {
            var body = request.Content is null ? new JsonObject() : JsonNode.Parse(request.Content.ReadAsStringAsync().Result)!.AsObject();
            return respond(request.RequestUri!.AbsolutePath, body);
        });
        return new ExternalEntitlementApi(secrets, handler, DeviceId);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    /// <summary>A signed answer bound to the request, as the Worker gives it.</summary>
    private HttpResponseMessage Signed(JsonObject request, string signedField, bool entitled, string? orderStatus = null)
    {
        // 30L * 86_400_000 is 30 days in milliseconds (2,592,000,000), and the lease is one day
        // (86,400,000). An answer that is not entitled gets expiry 0 and a lease ending now.
        var now = EntitlementStore.Now();
        var payload = new ExternalEntitlementResponse
        {
            ProtocolVersion = ExternalEntitlementProtocol.Version,
            KeyId = ExternalEntitlementApi.KeyId,
            RequestNonce = request["nonce"]!.GetValue<string>(),
            RequestHash = ExternalEntitlementProtocol.RequestHash(signedField, DeviceId),
            PackageName = "com.allatra.obvora.desktop",
            InstallationKeyHash = InstallationKey.KeyHash()!,
            DeviceId = DeviceId,
            Entitled = entitled,
            ProductId = "month",
            CheckedAtMillis = now,
            ServedAtMillis = now,
            ExpiresAtMillis = entitled ? now + 30L * 86_400_000 : 0,
            LeaseUntilMillis = entitled ? now + 86_400_000 : now,
            OrderStatus = orderStatus,
        };
        // The canonical payload is built before Signature is assigned, so the signature covers
        // every field except itself.
        var data = Encoding.UTF8.GetBytes(ExternalEntitlementProtocol.CanonicalPayload(payload));
        payload.Signature = Base64Url.Encode(_signer.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return Json(HttpStatusCode.OK, payload);
    }

    [Fact]
    public async Task Query_accepts_only_an_answer_signed_for_this_request()
    {
        // The answer is bound to the hash input of the entitlement request itself, so it verifies
        // and reports an active grant.
        var api = Api((_, body) => Signed(body, ExternalEntitlementProtocol.EntitlementRequestHashInput, true), out var handler);

        var verification = await api.QueryAsync(false, EntitlementStore.Now(), TestContext.Current.CancellationToken);

        Assert.NotNull(verification);
        Assert.True(verification.Active);
        Assert.Equal("https://worker.test/v1/external/entitlement", handler.Requests.Single().RequestUri!.ToString());

        // Same key and nonce, but a hash computed for another signed field: QueryAsync gives null,
        // so a valid signature alone is not enough.
        var forged = Api((_, body) => Signed(body, "external:other", true), out _);
        Assert.Null(await forged.QueryAsync(false, EntitlementStore.Now(), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task Redeem_and_order_status_report_refusals()
    {
        var ct = TestContext.Current.CancellationToken;
        // Redeem gets a plain 400 error body. Every other path gets a signed, not-entitled answer
        // with order status pending, made for this order number.
        var api = Api((path, body) => path switch
        {
            ExternalEntitlementApi.RedeemPath => Json(HttpStatusCode.BadRequest, new { error = "code_invalid" }),
            _ => Signed(body, "order_status:" + "SR12345678ABCDEFGHJK", false, "pending"),
        }, out _);

        Assert.Equal(new ExternalRedeemOutcome.Rejected("code_invalid"), await api.RedeemAsync("AAAA-BBBB-CCCC-DDDD", false, EntitlementStore.Now(), ct));
        Assert.IsType<ExternalOrderStatus.Pending>(await api.OrderStatusAsync("SR12345678ABCDEFGHJK", false, EntitlementStore.Now(), ct));
        // The order number "bad" gives Failed with invalid_order_request, not Pending.
        Assert.Equal(new ExternalOrderStatus.Failed("invalid_order_request"), await api.OrderStatusAsync("bad", false, EntitlementStore.Now(), ct));

        // A 502 with a body that is not JSON makes redeem report Unreachable, which is distinct
        // from a Rejected code.
        var down = Api((_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("oops") }, out _);
        Assert.IsType<ExternalRedeemOutcome.Unreachable>(await down.RedeemAsync("AAAA-BBBB-CCCC-DDDD", false, EntitlementStore.Now(), ct));
    }

    [Fact]
    public async Task Orders_codes_and_catalog_keep_only_well_formed_rows()
    {
        var ct = TestContext.Current.CancellationToken;
        // Counts order calls: the first one succeeds, and any later one gets 429 with
        // retryAfterSeconds 90.
        var orders = 0;
        var api = Api((path, _) => path switch
        {
            ExternalEntitlementApi.OrderPath => ++orders == 1
                ? Json(HttpStatusCode.OK, new { orderNo = "SR20261213ABCDEFGHJK", payUrl = "https://pay.test/o/1", amountCny = "12.00", payBases = new[] { "https://pay.test/", "http://plain.test" } })
                : Json(HttpStatusCode.TooManyRequests, new { error = "order_rate_limited", retryAfterSeconds = 90 }),
            ExternalEntitlementApi.CodesPath => Json(HttpStatusCode.OK, new
            {
                codes = new object[]
                {
                    new { orderNo = "SR20261213ABCDEFGHJK", productId = "month", restoreCode = "ABCDEFGH23456789" },
                    new { orderNo = "bad", productId = "month", restoreCode = "ABCD-EFGH-2345-6789" },
                },
            }),
            _ => Json(HttpStatusCode.OK, new
            {
                plans = new object[] { new { productId = "month", days = 30, priceCny = "12.00" }, new { productId = "Bad Id", days = 30, priceCny = "1" } },
                channels = new[] { "alipay", "X" },
                payBases = new[] { "https://pay.test" },
            }),
        }, out _);

        var order = await api.CreateOrderAsync("month", "alipay", false, ct);
        Assert.Equal(("SR20261213ABCDEFGHJK", "12.00"), (order!.OrderNo, order.AmountCny));
        // Of the two pay bases only the https one remains, and its trailing slash is dropped.
        Assert.Equal(["https://pay.test"], order.PayBases);
        Assert.Null(await api.CreateOrderAsync("month", "alipay", false, ct));
        // The 429 refusal is kept on the API as its error code and 90 seconds; the third field is
        // null here.
        Assert.Equal(new ExternalEntitlementApi.OrderRejection("order_rate_limited", 90, null), api.LastOrderRejection);

        var codes = await api.PurchasedCodesAsync(ct);
        // Both rows carry the same sixteen characters, one under the order number "bad". Exactly
        // one code remains, written in dashed groups of four.
        Assert.Equal("ABCD-EFGH-2345-6789", Assert.Single(codes!).Code);

        // Drop a catalog another test may have cached, so this one comes from the answerer.
        Obvora.Core.Storage.CoreStore.Instance.Set("external_catalog_cached_at_v1", null);
        var catalog = await api.CatalogAsync(ct);
        // Cleared again so that the catalog cached here does not reach other tests.
        Obvora.Core.Storage.CoreStore.Instance.Set("external_catalog_cached_at_v1", null);
        // "Bad Id" is dropped from the plans and "X" from the channels, leaving the month plan and
        // alipay.
        Assert.Equal("month", Assert.Single(catalog!.Plans).ProductId);
        Assert.Equal(["alipay"], catalog.Channels);
    }

    [Fact]
    public async Task Account_calls_parse_success_and_error_codes()
    {
        var ct = TestContext.Current.CancellationToken;
        var api = Api((_, body) =>
        {
            // The answerer decodes the request as the Worker does: base64url JSON after
            // "account:v1:" in the code field, branching on its action.
            var signed = JsonNode.Parse(Base64Url.Decode(body["code"]!.GetValue<string>()["account:v1:".Length..]))!;
            return signed["action"]!.GetValue<string>() == "request_email_code"
                ? Json(HttpStatusCode.OK, new { challengeId = "challenge_0123456789", expiresAtMillis = EntitlementStore.Now() + 600_000, retryAfterSeconds = 60 })
                : Json(HttpStatusCode.BadRequest, new { error = "otp_invalid" });
        }, out _);

        var sent = await api.AccountAsync(new ExternalAccountRequest("request_email_code", Email: "a@b.test", Purpose: "bind"), ct);
        // The success body is parsed into a response whose ChallengeId matches the one that was
        // sent.
        Assert.Equal("challenge_0123456789", Assert.IsType<ExternalAccountResult.Success>(sent).Response.ChallengeId);
        var wrong = await api.AccountAsync(new ExternalAccountRequest("verify_email_code", ChallengeId: "challenge_0123456789", Otp: "000000"), ct);
        // A 400 body with an error field becomes a Failure that carries that code.
        Assert.Equal(new ExternalAccountResult.Failure("otp_invalid"), wrong);
    }
}

/*
 * Defines the signed response of an external entitlement check and the rules for accepting it. A
 * caller makes a nonce and a request hash, receives an ExternalEntitlementResponse, and passes it
 * to ResultForVerifiedPayload with the values it expects. That method checks request binding, then
 * timestamps, then the RSA signature over CanonicalPayload, and only then the entitled or refused
 * branch and the optional premium-node package. Accepted leases are re-based on the caller's clock
 * by adding the server's remaining window to nowMillis, with saturating addition.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Obvora.Core.Crypto;

namespace Obvora.Core.Entitlement;

/// <summary>
/// Signature covers only the fields CanonicalPayload joins; PremiumNodes is tied in through
/// PremiumNodesHash, while PremiumNodesNotice, OrderStatus and RestoreCode are outside the signed
/// text.
/// </summary>
public sealed class ExternalEntitlementResponse
{
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; set; }

    [JsonPropertyName("keyId")]
    public string KeyId { get; set; } = "";

    [JsonPropertyName("requestNonce")]
    public string RequestNonce { get; set; } = "";

    [JsonPropertyName("requestHash")]
    public string RequestHash { get; set; } = "";

    [JsonPropertyName("entitled")]
    public bool Entitled { get; set; }

    [JsonPropertyName("productId")]
    public string ProductId { get; set; }

    [JsonPropertyName("expiresAtMillis")]
    public long ExpiresAtMillis { get; set; }

    [JsonPropertyName("checkedAtMillis")]
    public long CheckedAtMillis { get; set; }

    [JsonPropertyName("servedAtMillis")]
    public long ServedAtMillis { get; set; }

    [JsonPropertyName("leaseUntilMillis")]
    public long LeaseUntilMillis { get; set; }

    [JsonPropertyName("premiumNodesAvailable")]
    public bool PremiumNodesAvailable { get; set; }

    [JsonPropertyName("premiumNodesValidUntilMillis")]
    public long PremiumNodesValidUntilMillis { get; set; }

    [JsonPropertyName("premiumNodes")]
    public string PremiumNodes { get; set; }

    [JsonPropertyName("premiumNodesHash")]
    public string PremiumNodesHash { get; set; } = "";

    [JsonPropertyName("premiumNodesNotice")]
    public string PremiumNodesNotice { get; set; }

    [JsonPropertyName("packageName")]
    public string PackageName { get; set; } = "";

    [JsonPropertyName("installationKeyHash")]
    public string InstallationKeyHash { get; set; } = "";

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("orderStatus")]
    public string OrderStatus { get; set; }

    [JsonPropertyName("restoreCode")]
    public string RestoreCode { get; set; }

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}

/// <summary>Constants, canonical form and signature verification of the one-time code purchase protocol.</summary>
public static class ExternalEntitlementProtocol
{
    public const int Version = 2;
    public const string CanonicalPrefix = "obvora-external-entitlement";
    public const string EntitlementRequestHashInput = "external:entitlement";
    public const string CodesRequestHashInput = "external:codes";
    /// <summary>
    /// 72 hours: 72 × 3,600,000 = 259,200,000 ms.
    /// </summary>
    public const long MaxLeaseMillis = 72L * 60 * 60 * 1000;

    /// <summary>Upper bound on the premium-node package carried in a signed response.</summary>
    public const int MaxPremiumNodeChars = 128 * 1024;

    /// <summary>
    /// 24 random bytes encode to 32 base64url characters.
    /// </summary>
    public static string NewRequestNonce() => Base64Url.Encode(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// Hashes signedField, a newline and deviceId, for example the text "external:entitlement\nD"
    /// for device D.
    /// </summary>
    public static string RequestHash(string signedField, string deviceId)
        => Base64Url.Sha256($"{signedField}\n{deviceId}");

    public static string PremiumNodesContentHash(string content)
        => Base64Url.Sha256(content);

    /// <summary>
    /// Signer and verifier must build identical text, so adding, removing or reordering a field
    /// breaks every existing signature; a null ProductId becomes an empty field.
    /// </summary>
    public static string CanonicalPayload(ExternalEntitlementResponse p)
    {
        var fields = new[]
        {
            CanonicalPrefix, p.ProtocolVersion.ToString(), p.KeyId, p.RequestNonce, p.RequestHash,
            p.PackageName, p.InstallationKeyHash, p.DeviceId,
            p.Entitled ? "1" : "0", p.ProductId ?? "",
            p.ExpiresAtMillis.ToString(), p.CheckedAtMillis.ToString(), p.ServedAtMillis.ToString(),
            p.LeaseUntilMillis.ToString(),
            p.PremiumNodesAvailable ? "1" : "0", p.PremiumNodesHash, p.PremiumNodesValidUntilMillis.ToString(),
        };
        return string.Join("\n", fields);
    }

    public static bool VerifySignature(ExternalEntitlementResponse payload, string publicKeyBase64)
    {
        try
        {
            using var rsa = RSA.Create();
            // The key is standard base64 SubjectPublicKeyInfo, while the signature is base64url;
            // any exception counts as an invalid signature.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            var data = Encoding.UTF8.GetBytes(CanonicalPayload(payload));
            var sig = Base64Url.Decode(payload.Signature);
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Accepts only a response bound to the expected key, request, package and device, with consistent
    /// timestamps and a valid signature; returns null for anything else.</summary>
    public static DefinitiveVerification ResultForVerifiedPayload(
        ExternalEntitlementResponse payload,
        string expectedKeyId,
        string expectedNonce,
        string expectedRequestHash,
        string expectedPackageName,
        string expectedInstallationKeyHash,
        string expectedDeviceId,
        string publicKeyBase64,
        string source,
        long nowMillis)
    {
        // Binding is checked first with ordinal comparisons; the expected installation-key hash
        // and device id must also each be exactly 43 characters long.
        if (payload.ProtocolVersion != Version ||
            payload.KeyId != expectedKeyId ||
            payload.RequestNonce != expectedNonce ||
            payload.RequestHash != expectedRequestHash ||
            payload.PackageName != expectedPackageName ||
            expectedInstallationKeyHash.Length != 43 ||
            payload.InstallationKeyHash != expectedInstallationKeyHash ||
            expectedDeviceId.Length != 43 ||
            payload.DeviceId != expectedDeviceId)
            return null;

        // Signed string fields must be single-line so the canonical payload stays unambiguous.
        if (new[] { payload.PackageName, payload.ProductId ?? "", payload.PremiumNodesHash }
                .Any(s => s.Contains('\n')))
            return null;

        // ServedAt may trail a positive CheckedAt by at most MaxLeaseMillis: checked 1,000 and
        // served 259,201,000 passes, served 259,201,001 fails. The signature check runs only after
        // these cheaper checks.
        if (payload.CheckedAtMillis <= 0 ||
            payload.ServedAtMillis < payload.CheckedAtMillis ||
            payload.ServedAtMillis - payload.CheckedAtMillis > MaxLeaseMillis ||
            string.IsNullOrWhiteSpace(payload.Signature) ||
            !VerifySignature(payload, publicKeyBase64))
            return null;

        // A refusal carries no lease and no premium-node content.
        if (!payload.Entitled)
        {
            // A refusal must set LeaseUntil equal to CheckedAt and leave every premium field
            // empty, or the response is dropped rather than treated as a refusal.
            if (payload.LeaseUntilMillis != payload.CheckedAtMillis || !HasUnavailablePremiumNodes(payload))
                return null;
            return new DefinitiveVerification(false, nowMillis, nowMillis, source, null, false);
        }

        // Both the paid expiry and the lease must end after ServedAt, and LeaseUntil may not
        // exceed ExpiresAt or CheckedAt + 72 h, computed without overflow.
        if (payload.ExpiresAtMillis <= payload.ServedAtMillis ||
            payload.LeaseUntilMillis <= payload.ServedAtMillis ||
            // The lease never extends a paid expiry and never spans more than the maximum offline window.
            payload.LeaseUntilMillis > payload.ExpiresAtMillis ||
            payload.LeaseUntilMillis > SaturatingAdd(payload.CheckedAtMillis, MaxLeaseMillis))
            return null;

        // The remaining lease is measured from ServedAt and moved onto the local clock: served
        // 10,000 and lease until 3,610,000 gives 3,600,000 ms, so access runs to nowMillis + 1 h.
        var lease = payload.LeaseUntilMillis - payload.ServedAtMillis;
        if (lease is < 1 or > MaxLeaseMillis) return null;

        // A package that is claimed but fails verification rejects the whole response, not just
        // the nodes.
        var premiumNodes = VerifiedPremiumNodeSet(payload, nowMillis);
        // An entitlement either carries a valid premium-node package or none at all.
        if (premiumNodes == null && !HasUnavailablePremiumNodes(payload)) return null;
        // The signed paid expiry is passed through in server time, while the lease is in local
        // time.
        return new DefinitiveVerification(
            true, nowMillis, SaturatingAdd(nowMillis, lease), source, premiumNodes,
            PremiumSlotNotice.IsHeld(true, payload.PremiumNodesAvailable, payload.PremiumNodesNotice))
        {
            ExpiresAtMillis = payload.ExpiresAtMillis,
        };
    }

    /// <summary>True when the response claims no premium nodes: not available, no hash, no expiry and no content.</summary>
    private static bool HasUnavailablePremiumNodes(ExternalEntitlementResponse p) =>
        !p.PremiumNodesAvailable && p.PremiumNodesHash.Length == 0 && p.PremiumNodesValidUntilMillis == 0
            && string.IsNullOrEmpty(p.PremiumNodes);

    /// <summary>The exact content the signer hashed; null when absent, malformed or mismatched.</summary>
    private static VerifiedPremiumNodeSet VerifiedPremiumNodeSet(
        ExternalEntitlementResponse p, long nowMillis)
    {
        if (!p.PremiumNodesAvailable) return null;
        var content = p.PremiumNodes;
        // Content is capped at 131,072 characters and must hash exactly to PremiumNodesHash; its
        // validity must end after ServedAt and no later than LeaseUntil, so nodes never outlive
        // the lease.
        if (string.IsNullOrWhiteSpace(content) ||
            content.Length > MaxPremiumNodeChars ||
            string.IsNullOrWhiteSpace(p.PremiumNodesHash) ||
            PremiumNodesContentHash(content) != p.PremiumNodesHash ||
            p.PremiumNodesValidUntilMillis <= p.ServedAtMillis ||
            p.PremiumNodesValidUntilMillis > p.LeaseUntilMillis) return null;
        // Re-based like the main lease: served 5,000 and valid until 1,805,000 gives 30 minutes
        // from nowMillis.
        var premiumNodesLease = p.PremiumNodesValidUntilMillis - p.ServedAtMillis;
        if (premiumNodesLease is < 1 or > MaxLeaseMillis) return null;
        return new VerifiedPremiumNodeSet(content, SaturatingAdd(nowMillis, premiumNodesLease));
    }

    /// <summary>
    /// When right is positive and the sum would pass long.MaxValue, returns long.MaxValue instead
    /// of wrapping, e.g. (long.MaxValue - 10) + 100 yields long.MaxValue.
    /// </summary>
    internal static long SaturatingAdd(long left, long right)
        => right <= 0 || left <= long.MaxValue - right ? left + right : long.MaxValue;
}

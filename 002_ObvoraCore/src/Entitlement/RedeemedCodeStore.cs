using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obvora.Core.Crypto;
using Obvora.Core.Storage;

namespace Obvora.Core.Entitlement;

/// <summary>The most recently activated one-time code, sealed so its plaintext never lands in preference
/// files.</summary>
public sealed record RedeemedCode(string Code, long RedeemedAtMillis);

public static class RedeemedCodeStore
{
    const string Key = "redeemed_code_v1";
    const string Domain = "redeemed-code";

    /// <summary>The code without whitespace and dashes, uppercased and normalized as a restore code.</summary>
    public static string Normalize(string typed)
    {
        // Null stays null, so Remember and ForgetIfMatches do nothing.
        if (typed == null) return null;
        // Dashes and whitespace go before uppercasing, so "ab-cd ef" reaches NormalizeRestoreCode
        // as "ABCDEF".
        return ExternalEntitlementApi.NormalizeRestoreCode(new string(typed.Where(c => !char.IsWhiteSpace(c) && c != '-')
            .ToArray()).ToUpperInvariant());
    }

    /// <summary>Remembers the newest normalized code only.</summary>
    public static void Remember(string typed, long nowMillis)
    {
        var normalized = Normalize(typed);
        // Overwrites any earlier code; only one is kept.
        if (normalized != null) CoreStore.Instance.Set(Key, SealedRecord.Seal(Domain,
            JsonSerializer.Serialize(new RedeemedCode(normalized, nowMillis))));
    }

    public static RedeemedCode Read()
    {
        try
        {
            var stored = CoreStore.Instance.Get(Key);
            var payload = stored == null ? null : SealedRecord.Open(Domain, stored);
            // A record that fails the MAC or cannot be parsed reads as null.
            return payload == null ? null : JsonSerializer.Deserialize<RedeemedCode>(payload);
        }
        catch { return null; }
    }

    /// <summary>Forgets the code only while the remembered one still matches, so a newer code is never cleared.</summary>
    public static void ForgetIfMatches(string typed)
    {
        var normalized = Normalize(typed);
        if (normalized != null && Read()?.Code == normalized) CoreStore.Instance.Set(Key, null);
    }

    /// <summary>The redeemed code, but only when it is absent from the purchased list.</summary>
    public static RedeemedCode MissingFrom(IEnumerable<ExternalPurchasedCode> purchased, RedeemedCode redeemed)
        => redeemed != null && !(purchased ?? []).Any(p => p.Code == redeemed.Code) ? redeemed : null;
}

/// <summary>Tamper-evident JSON sealing: the payload is bound by an HMAC with a locally stored key to the record
/// purpose and app identity.</summary>
static class SealedRecord
{
    private const string HmacSecretName = "entitlement_hmac_key_v1";
    /// <summary>
    /// The 32-byte key is fetched or created once per process, on first use.
    /// </summary>
    private static readonly Lazy<byte[]> HmacKey = new(() => SecretStore.GetOrCreate(HmacSecretName, 32));

    public static string Seal(string domain, string payload)
    {
        var mac = Hmac(domain, payload);
        // The base64url payload contains no '.', so the MAC after the last '.' splits off
        // unambiguously.
        return Base64Url.Encode(Encoding.UTF8.GetBytes(payload)) + "." + mac;
    }

    public static string Open(string domain, string sealedValue)
    {
        var index = sealedValue.LastIndexOf('.');
        // Rejects a value with no separator and one with an empty payload part.
        if (index <= 0) return null;

        string payload;
        try { payload = Encoding.UTF8.GetString(Base64Url.Decode(sealedValue[..index])); }
        catch { return null; }

        var expected = Hmac(domain, payload);
        var actual = sealedValue[(index + 1)..];
        // Compares in fixed time so timing does not reveal how many MAC characters match.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual))
            ? payload
            : null;
    }

    private static string Hmac(string domain, string payload)
    {
        // Domain and app identity enter the MAC, so a value sealed for one record kind does not
        // open as another.
        var data = Encoding.UTF8.GetBytes($"{domain}|com.allatra.obvora.desktop|{payload}");
        return Base64Url.Encode(HMACSHA256.HashData(HmacKey.Value, data));
    }
}

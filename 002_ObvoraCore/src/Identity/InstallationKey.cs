/*
 * Signs requests with a persistent P-256 key. GetOrCreate loads the PKCS#8 key from SecretStore
 * under a lock, or generates and persists one, and caches it in a static field shared by every
 * caller. Authorize first checks the operation against the allow-list. It then builds a
 * newline-joined canonical payload that binds the nonce, package name, request hash and the
 * SHA-256 hash of the public key, and signs that payload with SHA-256. Authorize and KeyHash
 * return null on any failure instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using ServiceLib.Common;
using Obvora.Core.Crypto;
using Obvora.Core.Storage;

namespace Obvora.Core.Identity;

public sealed record InstallationAuthorization(string PublicKey, string KeyHash, string Signature);

/// <summary>
/// Persistent P-256 installation identity. Private key is stored only in the OS
/// credential store; the public-key hash is a non-secret correlation summary.
/// </summary>
public static class InstallationKey
{
    private const string SecretName = "installation_signing_key_v1";
    private const string AuthorizationDomain = "obvora-subscription-installation";
    private const int AuthorizationVersion = 1;
    private static ECDsa? _key;

    /// Sign a request with the persistent installation identity.  The
    /// authorization payload is domain-separated and hash-bound to the exact
    /// canonical request.
    public static InstallationAuthorization? Authorize(string operation, string requestNonce, string requestHash)
    {
        // Unknown operations return null before any key is loaded, so a rejected call never
        // creates or persists a key.
        if (!AllowedOperations.Contains(operation))
        {
            return null;
        }

        try
        {
            var key = GetOrCreate();
            // The same SubjectPublicKeyInfo bytes give both the returned public key and the key
            // hash, so the hash inside the signed payload always matches the key sent with it.
            var publicKey = key.ExportSubjectPublicKeyInfo();
            var nodePublicKey = Base64Url.Encode(publicKey);
            var keyHash = Base64Url.Sha256(publicKey);
            var payload = CanonicalPayload(operation, requestNonce, requestHash, keyHash, "com.allatra.obvora.desktop");
            // The signature uses the DER sequence encoding, not the fixed-length r||s form, so the
            // verifier must decode DER.
            var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return new InstallationAuthorization(nodePublicKey, keyHash, Base64Url.Encode(signature));
        }
        catch (Exception e)
        {
            Logging.SaveLog("Obvora.InstallationKey", e);
            return null; // fail closed: never send an empty identity
        }
    }

    public static string? KeyHash()
    {
        try
        {
            return Base64Url.Sha256(GetOrCreate().ExportSubjectPublicKeyInfo());
        }
        catch
        {
            return null;
        }
    }

    internal static string CanonicalPayload(
        string operation,
        string requestNonce,
        string requestHash,
        string installationKeyHash,
        string packageName)
    {
        // The check is repeated here because this internal method can be called directly, not only
        // through Authorize.
        if (!AllowedOperations.Contains(operation))
        {
            throw new ArgumentException("operation");
        }
        foreach (var field in new[] { requestNonce, packageName, requestHash, installationKeyHash })
        {
            // Fields are separated only by "\n", so an empty field or one containing a newline
            // could shift values into the next field's position and make two different requests
            // yield identical signed text.
            if (field.Length == 0 || field.Contains('\n'))
            {
                throw new ArgumentException("canonical field");
            }
        }

        // The field order is fixed. For example, operation "bind", nonce N, hash H and key hash K
        // give "obvora-subscription-installation\n1\nbind\nN\ncom.allatra.obvora.desktop\nH\nK".
        return string.Join("\n", [
            AuthorizationDomain,
            AuthorizationVersion.ToString(),
            operation,
            requestNonce,
            packageName,
            requestHash,
            installationKeyHash
        ]);
    }

    private static ECDsa GetOrCreate()
    {
        lock (Gate)
        {
            if (_key is not null)
            {
                return _key;
            }

            // A stored key is reused, which keeps the key hash the same across restarts.
            var existing = SecretStore.Get(SecretName);
            if (existing is { Length: > 0 })
            {
                var imported = ECDsa.Create();
                imported.ImportPkcs8PrivateKey(existing, out _);
                _key = imported;
                return _key;
            }

            var generated = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // If persisting fails, the new key is not cached and an exception is raised. Otherwise
            // the next start would generate a different key and the identity would change.
            if (!SecretStore.Set(SecretName, generated.ExportPkcs8PrivateKey()))
            {
                throw new InvalidOperationException("Unable to persist the installation signing key");
            }

            _key = generated;
            return _key;
        }
    }

    /// <summary>
    /// Replaces the cached key, so GetOrCreate returns it without reading SecretStore.
    /// </summary>
    internal static void UseKeyForTests(ECDsa key)
    {
        lock (Gate)
        {
            _key = key;
        }
    }

    private static readonly HashSet<string> AllowedOperations = new(StringComparer.Ordinal)
    {
        "bind",
        "refresh",
        "external"
    };
    private static readonly object Gate = new();
}

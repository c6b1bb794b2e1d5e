/*
 * Encrypts and decrypts UTF-8 text as standard base64 ciphertext, using the given 16-character key
 * or the configured one when none is passed; both directions build their cipher through CreateAes.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Obvora.Core.Crypto;

// AES-CBC-PKCS7 with IV = key; the default key comes from the app secrets.
public static class VpnEncrypt
{
    public static string Encrypt(string plain, string secretKey = null)
    {
        using var aes = CreateAes(secretKey ?? AppSecrets.Instance.VpnEncryptKey);
        var bytes = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV, PaddingMode.PKCS7);
        return Convert.ToBase64String(bytes);
    }

    public static string Decrypt(string encoded, string secretKey = null)
    {
        try
        {
            // Whitespace is stripped before decoding, so line-wrapped base64 still decodes.
            var clean = new string(encoded.Where(c => !char.IsWhiteSpace(c)).ToArray());
            var bytes = Convert.FromBase64String(clean);
            using var aes = CreateAes(secretKey ?? AppSecrets.Instance.VpnEncryptKey);
            var plain = aes.DecryptCbc(bytes, aes.IV, PaddingMode.PKCS7);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Any failure here, including bad base64, a wrong key, bad padding or a key of the
            // wrong length, yields an empty string instead of an exception.
            return "";
        }
    }

    private static Aes CreateAes(string secretKey)
    {
        if (secretKey.Length != 16)
            throw new InvalidOperationException("SecretKey length is not 16 chars");
        var keyBytes = Encoding.UTF8.GetBytes(secretKey);
        var aes = Aes.Create();
        aes.Key = keyBytes;
        aes.IV = keyBytes;
        return aes;
    }
}

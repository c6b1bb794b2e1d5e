/*
 * Wraps the framework's base64url codec and adds SHA-256 digests returned as base64url text.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Obvora.Core.Crypto;

public static class Base64Url
{
    // RFC 4648 base64url (-_, unpadded).
    public static string Encode(ReadOnlySpan<byte> bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
    public static byte[] Decode(string value) => System.Buffers.Text.Base64Url.DecodeFromChars(value.AsSpan());
    /// <summary>
    /// The string is hashed as its UTF-8 bytes, so the 32-byte digest encodes to 43 characters.
    /// </summary>
    public static string Sha256(string utf8) => Encode(SHA256.HashData(Encoding.UTF8.GetBytes(utf8)));
    public static string Sha256(ReadOnlySpan<byte> bytes) => Encode(SHA256.HashData(bytes));
}

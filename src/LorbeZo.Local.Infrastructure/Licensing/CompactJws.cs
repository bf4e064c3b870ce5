using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary>
/// JWS compact serialization (RFC 7515), ES256 only: <c>header.payload.signature</c>, the key chosen by the
/// header's <c>kid</c>. Verification only — the client never signs.
/// </summary>
public static class CompactJws
{
    /// <summary>The payload as <typeparamref name="T"/>, or null when the token is malformed, not ES256, from an unknown key or badly signed.</summary>
    public static T? Verify<T>(string token, IReadOnlyDictionary<string, ECDsa> keys) where T : class
    {
        // The compact form has exactly three dot-separated segments. Anything else, including a
        // five-part JWE, is rejected before any decoding.
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            // Algorithm and key are settled from the header before any crypto runs. A token
            // declaring another algorithm, or a kid missing from the dictionary, never reaches
            // verification. A non-string alg or kid makes GetString throw
            // InvalidOperationException, which is caught below.
            if (!header.RootElement.TryGetProperty("alg", out var alg) || alg.GetString() != "ES256"
                || !header.RootElement.TryGetProperty("kid", out var kid)
                || kid.GetString() is not { } keyId || !keys.TryGetValue(keyId, out var key))
                return null;

            // ES256 signatures are r||s, 64 bytes (IEEE P1363) — the .NET default format.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            // The signature covers the two segments exactly as received, so they must not be
            // re-encoded before this check.
            if (!key.VerifyData(signed, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256)) return null;

            // The payload is parsed only after the signature passes. A payload that is the JSON
            // literal null comes back as null.
            return JsonSerializer.Deserialize<T>(Base64Url.DecodeFromChars(parts[1]));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or InvalidOperationException)
        {
            // Only these four exception types become null; anything else propagates to the caller.
            return null;
        }
    }
}

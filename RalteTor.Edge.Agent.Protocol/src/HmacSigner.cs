/*
 * Signs and checks messages with HMAC-SHA256 over the timestamp, nonce and body joined by dots,
 * giving lowercase hex. Verify first rejects timestamps more than MaxSkew from now, then
 * recomputes the signature with Sign and compares it in fixed time.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RalteTor.Edge.Agent.Protocol;

/// HMAC-SHA256 signing: HMAC(secret, "{ts}.{nonce}.{body}"), lowercase hex.
/// Freshness: reject if |now - ts| > 120s.
public static class HmacSigner
{
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(2);

    public static string Sign(string secret, long unixSeconds, string  nonce, string body)
    {
        var message = $"{unixSeconds}.{nonce}.{body}";
        return ComputeHex(secret, message);
    }

    public static string ComputeHex(string secret, string message)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var digest = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
        // Lowercasing matters because comparison is byte for byte, so an uppercase hex signature
        // would not match.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public static bool SignaturesEqual(string  a, string  b)
    {
        // FixedTimeEquals returns false on differing lengths; its time does not depend on where
        // bytes differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    public static bool Verify(string  secret, long unixSeconds, string nonce, string body,
                              string signature, DateTimeOffset now)
    {
        var ts = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        // Both directions are checked: a timestamp 121 seconds past or ahead fails, while exactly
        // 120 passes.
        if (now - ts > MaxSkew || ts - now > MaxSkew)
        {
            return false;
        }
        var expected = Sign(secret, unixSeconds, nonce, body);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature));
    }
}

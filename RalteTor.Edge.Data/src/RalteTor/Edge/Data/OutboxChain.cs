using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RalteTor.Edge.Data;

/// <summary>Hash link of the outbox chain: stamped by EdgeDbContext at save, re-checked by the
/// sync verifier.</summary>
public static class OutboxChain
{
    public static string ComputeHash(
        string? previousHash, long seq, string idempotencyKey, string eventType, string payloadJson)
    {
        var text = string.Join('\u001f',
            previousHash ?? "", seq.ToString(CultureInfo.InvariantCulture),
            idempotencyKey, eventType, payloadJson);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}

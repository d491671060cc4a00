using System.Text.RegularExpressions;
using RalteTor.Edge.Agent.Protocol;

namespace RalteTor.Edge.Core;

/// <summary>
/// Agent dry-run komut güvenlik servisi — komut güvenliği / audit çekirdeği.
///
/// Bu sınıf **çalıştıran bir ajan DEĞİL**. Yeteneği: bir komutu ÇALIŞTIRMAKSIZIN,
/// imza/tarih/nonce/dangerous açısından dry-run değerlendirmek ve her durumda
/// maskelenmiş audit kaydı üretmek.
///
/// Zaman penceresi gelecek için de sıkı: `issuedAt > now + tolerance` → red.
/// Tehlikeli komut engeli `Dangerous` + `Safe` setleriyle iki yönlü güvenlik kararı verir.
///
/// Provide an <see cref="IAgentSecretProvider"/> (per-tenant/site secret) and an
/// <see cref="INonceStore"/>, then a command is graded entirely offline (never
/// executes anything).
/// </summary>
public sealed class AgentCommandService
{
    /// <summary>issuedAt için kabul edilen gelecek saat-farkı toleransı (clock skew).</summary>
    public static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(2);

    private IAgentSecretProvider _secrets;
    private INonceStore _nonces;

    public AgentCommandService(IAgentSecretProvider secrets, INonceStore nonces)
    {
        _secrets = secrets;
        _nonces = nonces;
    }

    /// <summary>
    /// Komutu ÇALIŞTIRMADAN değerlendirir: imza · zaman penceresi (geçmiş+gelecek) ·
    /// nonce (tek kullanımlık) · tehlikeli/bilinmeyen type · maskelenmiş audit.
    /// </summary>
    public AgentCommandResult DryRun(SignedAgentCommand cmd, DateTimeOffset now)
    {
        // Masking runs before any check, so every result, including each rejection, carries the
        // same redacted payload for audit.
        var masked = Mask(cmd.Payload);
        var secret = _secrets.GetSecret(cmd.TenantId, cmd.SiteId);
        // A null or empty secret means the tenant/site pair is unknown; nothing else is evaluated
        // for that scope.
        if (string.IsNullOrEmpty(secret))
        {
            return Reject(cmd, masked, "Kapsam/secret tanınmıyor");
        }

        if (string.IsNullOrWhiteSpace(cmd.Signature))
        {
            return Reject(cmd, masked, "İmza yok");
        }

        // The HMAC is computed over the canonical form of the command, so any field that feeds
        // AgentCanonical.Build cannot change without breaking the signature.
        var expected = HmacSigner.ComputeHex(secret, AgentCanonical.Build(cmd));
        if (!HmacSigner.SignaturesEqual(expected, cmd.Signature))
        {
            return Reject(cmd, masked, "İmza geçersiz");
        }

        var expires = DateTimeOffset.FromUnixTimeSeconds(cmd.ExpiresAtUnix);
        // A command whose expiry equals now is already rejected; the boundary is exclusive.
        if (expires <= now)
        {
            return Reject(cmd, masked, "Komut süresi dolmuş");
        }

        var issued = DateTimeOffset.FromUnixTimeSeconds(cmd.IssuedAtUnix);
        // Only the future side is bounded here. With a 2 minute tolerance, issuedAt at now+2:00
        // passes and now+2:01 fails; past issue times are limited only by expiry.
        if (issued - now > FutureTolerance)
        {
            return Reject(cmd, masked, "issuedAt gelecekte (tolerans dışı)");
        }

        // The nonce is registered only after signature and time checks pass, so forged or stale
        // commands cannot use up a genuine nonce. A valid but dangerous or unknown command still
        // consumes its nonce.
        if (!_nonces.TryRegister(cmd.Nonce, now))
        {
            return Reject(cmd, masked, "Replay reddedildi (nonce tekrar)");
        }

        // The dangerous set is checked first, so a type that appears in both sets is rejected.
        if (AgentCommandTypes.Dangerous.Contains(cmd.CommandType))
        {
            return Reject(cmd, masked, "Tehlikeli komut tipi reddedildi: " + cmd.CommandType);
        }

        // Anything not explicitly in the safe set is refused, so new types stay blocked until they
        // are added.
        if (!AgentCommandTypes.Safe.Contains(cmd.CommandType))
        {
            return Reject(cmd, masked, "Bilinmeyen komut tipi: " + cmd.CommandType);
        }

        var plan = PlanFor(cmd.CommandType);
        // DRY-RUN: imza/capability/sahiplik geçti ama HİÇBİR SHELL KOMUTU ÇALIŞTIRILMADI.
        return new AgentCommandResult(true, cmd.CommandId, cmd.CommandType,
            "Kabul edildi (dry-run; çalıştırma YOK)", plan, masked);
    }

    private static AgentCommandResult Reject(SignedAgentCommand cmd, string masked, string reason)
    {
        return new AgentCommandResult(false, cmd.CommandId, cmd.CommandType, reason, Array.Empty<string>(), masked);
    }

    private static IReadOnlyList<string> PlanFor(string type)
    {
        // Matching is case-insensitive here; a safe type with no case below gets an empty plan but
        // is still accepted.
        return type.ToLowerInvariant() switch
        {
            "healthcheck" => ["servis çalışıyor mu oku (read-only)", "disk/CPU metriği topla", "rapor üret"],
            "collectdiagnostics" => ["log dosyalarını listele", "tanı paketi içeriğini PLANLA (yazma yok)", "boyut tahmini"],
            "checkupdatestatus" => ["mevcut sürümü oku", "manifest dry-run check (indirme/install yok)"],
            "queuesyncdryrun" => ["bekleyen outbox sayısını oku", "sync push planı üret (gönderim yok)"],
            _ => [],
        };
    }

    /// <summary>Maskeleme — hassas değerler audit'e düz YAZILMAZ (log redaction).
    /// token/secret/password/pin/apiKey/key/hmac/signature alanlarının değerini `***` yapar.</summary>
    public static string Mask(string payload)
    {
        if (string.IsNullOrEmpty(payload)) return "";
        // Only the quoted value is replaced; the key keeps its original casing, e.g. "Token":"abc"
        // becomes "Token":"***".
        return SensitiveValue.Replace(payload, m =>
        {
            var key = m.Value[..m.Value.IndexOf(':')]; // eşleşme `"anahtar":"değer"` biçiminde
            return key + ":\"***\"";
        });
    }

    // Yalnız tırnaklı anahtar + ':' + tırnaklı değer eşleşir; çıplak anahtar rastlantılarına kapalı.
    private static readonly Regex SensitiveValue = new(
        "\"(token|secret|password|pin|apikey|api_key|key|hmac|signature)\"\\s*:\\s*\"[^\"]*\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}

using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;

namespace RalteTor.Edge.Core;

/// <summary>
/// Kasa/personel oturumu — PIN doğrulandıktan sonra verilen rastgele token.
///
/// Her başarılı PIN girişi YENİ bir token üretir; oturum süresi kayar (sliding)
/// <see cref="SlidingTtl"/> — her başarılı doğrulamada yeniden uzar. Süresi
/// dolan/iptal edilen token geçersizdir.
///
/// Bellekte, tek Edge süreci için tutulur; süreç her yeniden başlamada boş başlar.
/// </summary>
public sealed class LocalAuthService
{
    /// <summary>PIN sonrası her yeni oturumun geçerlilik süresi (kayar).</summary>
    public static readonly TimeSpan SlidingTtl = TimeSpan.FromHours(12);

    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, StationSession> _sessions = new();

    public LocalAuthService(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>PIN doğrulandıktan sonra çağrılır: ilgili credential için yeni token üretir.</summary>
    public StationSession Issue(long? credentialId, string name, string role, string? roleSlug = null,
        IReadOnlyList<string>? permissions = null, RalteTor.Edge.Shared.ReportScope? reportScope = null)
    {
        // Expired entries are removed only here and in Validate. Without this, tokens that are
        // issued but never used again would pile up for the life of the process.
        Prune();
        // 32 random bytes become base64url without padding, a 43-character token that can go in
        // URLs and headers unescaped.
        byte[] random = RandomNumberGenerator.GetBytes(32);
        string token = Convert.ToBase64String(random).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var session = new StationSession(token, credentialId, name, role, roleSlug, permissions ?? [], reportScope)
        {
            ExpiresAt = _clock.GetUtcNow() + SlidingTtl,
        };
        // Old tokens for the same credential stay valid; a new PIN login does not revoke them.
        _sessions[token] = session;
        return session;
    }

    /// <summary>Token geçerliyse oturumu döner (süreyi kaydırır); değilse null.</summary>
    public StationSession? Validate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || !_sessions.TryGetValue(token, out var session))
        {
            return null;
        }

        var now = _clock.GetUtcNow();
        // Expiry is inclusive: a token checked exactly at ExpiresAt is rejected and removed.
        if (session.ExpiresAt <= now)
        {
            _sessions.TryRemove(token, out _);
            return null;
        }

        // Sliding: her doğrulamada süreyi uzat
        session.ExpiresAt = now + SlidingTtl;
        return session;
    }

    /// <summary>Belirli bir token'ı geçersiz kılar (çıkış).</summary>
    public bool Revoke(string? token)
    {
        return !string.IsNullOrWhiteSpace(token) && _sessions.TryRemove(token, out _);
    }

    /// <summary>Tüm oturumları siler.</summary>
    public void RevokeAll()
    {
        _sessions.Clear();
    }

    private void Prune()
    {
        var now = _clock.GetUtcNow();
        // Enumerating a ConcurrentDictionary while removing from it is allowed and does not throw;
        // entries added during the loop may or may not be seen.
        foreach ((string key, StationSession session) in _sessions)
        {
            if (session.ExpiresAt <= now)
            {
                _sessions.TryRemove(key, out _);
            }
        }
    }
}

/// <summary>PIN ile açılmış bir kasa/personel oturumu.</summary>
public sealed class StationSession
{
    private readonly RalteTor.Edge.Shared.ReportScope? _reportScope;

    public StationSession(
        string token,
        long? credentialId,
        string name,
        string role,
        string? roleSlug = null,
        IReadOnlyList<string>? permissions = null,
        RalteTor.Edge.Shared.ReportScope? reportScope = null)
    {
        _reportScope = reportScope;
        Token = token;
        CredentialId = credentialId;
        Name = name;
        Role = role;
        RoleSlug = roleSlug;
        Permissions = permissions ?? [];
        // A null list and an empty list are different: null denies everything to non-admins, while
        // empty falls back to the role defaults in HasPermission.
        PermissionsMirrored = permissions != null;
    }

    public string Token { get; }

    public long? CredentialId { get; }

    public string Name { get; }

    public string Role { get; }

    public string? RoleSlug { get; }

    public IReadOnlyList<string> Permissions { get; }

    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Bu oturumun rapor kapsamı. Admin her zaman tam yetkilidir; kapsam
    /// verilmemişse kısıtsızdır.
    /// </summary>
    public RalteTor.Edge.Shared.ReportScope ReportScope => IsAdmin
        ? RalteTor.Edge.Shared.ReportScope.Unrestricted
        : (_reportScope ?? RalteTor.Edge.Shared.ReportScope.Unrestricted);

    /// <summary>
    /// İzin listesi açıkça verildi mi? false ise (admin dışında) hiçbir izin
    /// verilmez.
    /// </summary>
    public bool PermissionsMirrored { get; }

    /// <summary>Rol slug'ı veya rol adı "admin" olan oturum; tüm izinlere sahiptir.</summary>
    public bool IsAdmin =>
        string.Equals(RoleSlug, "admin", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Admin tüm izinlere sahiptir. Diğerlerinde liste doluysa "*" veya ilgili
    /// izin aranır; liste boşsa rol slug'ının varsayılanlarına düşülür.
    /// </summary>
    public bool HasPermission(string permission)
    {
        if (IsAdmin)
        {
            return true;
        }

        if (PermissionsMirrored)
        {
            // "*" in an explicit list grants every permission.
            return Permissions.Count > 0
                ? Permissions.Contains("*") || Permissions.Contains(permission)
                : RalteTor.Edge.Shared.RoleDefaults.GrantsByDefault(RoleSlug, permission);
        }

        // İzin listesi hiç verilmemiş oturum: izin yok.
        return false;
    }

    public bool HasAnyPermission(params string[] permissions)
    {
        // An empty argument list counts as allowed, so a call with no permissions never denies.
        return permissions.Length == 0 || permissions.Any(HasPermission);
    }
}

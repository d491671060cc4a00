using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RalteTor.Edge.Shared;

/// <summary>Override-yetkisi olan personelden biri — <see cref="PosApiClient.GetOverridePersonasAsync"/>.</summary>
public sealed record OverrideCredentialDto(
    long Id,
    string Name,
    string Role,
    string PinHash,
    string PinSalt,
    bool CanDiscount,
    string? RoleSlug = null,
    IReadOnlyList<string>? Permissions = null,
    string? ApprovalPinHash = null,
    string? ApprovalPinSalt = null,
    // Kategori bazlı override — personelin kasa:kategori rolü/sınıf izinleri (JSON). Bulutta set edilen
    // iznin istasyonun yerel credential'ına taşınması için. Null = personelin özel izni yok (kasa defaultu).
    JsonElement? CategoryPermissions = null,
    // Sınıf (role) adı. Backend set etmediyse null.
    string? RoleName = null);

/// <summary>Pull yanıtı — snapshot or NotModified signal. Frontend, 304 durumunda UI dokunmaz.</summary>
public sealed record ConfigPullResult(bool NotModified, ConfigSnapshotDto Snapshot);

/// <summary>Bir açık oturumun özeti — <see cref="PosApiClient.GetRemoteSessionsAsync"/>: masa, kim,
/// hangi tarife, ne kadar sürüyor ve şu ana kadar hesaplanan tutar.
/// RemainingSeconds alanı süre limitli seanslarda kalan saniye —
/// (TimeLimitMinutes - DurationMinutes) * 60.
/// </summary>
public sealed record RemoteSessionDto(
    long CloudSessionId,
    long TableId,
    long? TariffId,
    DateTimeOffset? StartedAt,
    long? CustomerId,
    string CustomerName,
    int DurationMinutes,
    decimal CurrentAmount,
    bool IsPaused,
    DateTimeOffset? QuotedAt = null,
    decimal? SessionAmount = null,
    int? PlayerCount = null,
    int? TimeLimitMinutes = null,
    // Nakit — bu hesaptan şu ana kadar peşin alınan net nakit.
    decimal? PrepaidAmount = null,
    // Oturumun açık olduğu kasanın adı; bilinmiyorsa null.
    string? OwnerTillName = null)
{
    /// <summary>Başka kasada açık oturum hata metni — Guard yanıt mesajı + Sending modal başlığı için ortak üretici.</summary>
    public static string OtherTillMessage(string? ownerTillName) =>
        string.IsNullOrWhiteSpace(ownerTillName)
            ? "Bu hesap başka bir kasada açık — süre, sipariş ve tahsilat o kasadan yapılır."
            : $"Bu hesap {ownerTillName} kasasında açık — süre, sipariş ve tahsilat o kasadan yapılır.";

    /// <summary>
    /// Derived on every read from the two stored fields, so it cannot drift from them and is never
    /// serialized state of its own. It is null when there is no time limit. The result goes
    /// negative once the session runs past its limit: with a 90-minute limit and 100 minutes
    /// elapsed it gives (90 - 100) * 60 = -600. Callers that show a countdown must handle values
    /// below zero themselves. It has only whole-minute precision, because DurationMinutes is an
    /// int. With a 60-minute limit and 45 minutes elapsed it reports 900 seconds, even if the real
    /// elapsed time is 45.9 minutes.
    /// </summary>
    public int? RemainingSeconds => ComputeRemainingSeconds(TimeLimitMinutes, DurationMinutes);

    /// <summary>TimeLimitMinutes - DurationMinutes tabanlı kalan saniye; limit null ise null.
    /// Tek hesap yeri.</summary>
    public static int? ComputeRemainingSeconds(int? timeLimitMinutes, int durationMinutes) =>
        timeLimitMinutes is { } limit ? (limit - durationMinutes) * 60 : null;
}

/// <summary>GET sessions envelope.</summary>
public sealed record RemoteSessionsResponse(IReadOnlyList<RemoteSessionDto> Sessions);

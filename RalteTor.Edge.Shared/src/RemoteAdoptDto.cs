namespace RalteTor.Edge.Shared;

/// <summary>
/// Hub oturumunun yerel oturuma geçirilmeye hazır hali (siparişler ve
/// ödemelerle birlikte).
/// </summary>
public sealed record AdoptedSessionDto(
    long CloudSessionId,
    long TableId,
    long? TariffId,
    DateTimeOffset StartedAt,
    long? CustomerId,
    string CustomerName,
    int? PlannedMinutes,
    decimal PrepaidAmount,
    decimal TransferredAmount,
    string? TransferredFrom,
    decimal DiscountAmount,
    decimal PaidAmount,
    decimal CurrentAmount,
    int DurationMinutes,
    string? Notes,
    IReadOnlyList<AdoptedOrderDto> Orders,
    IReadOnlyList<AdoptedPaymentDto> Payments,
    DateTimeOffset? ArrivedAt = null,
    int? PlayerCount = null,
    bool? HighestMinCharge = null);

/// <summary>
/// Uzak oturum devralma sonucu.
/// </summary>
public sealed record RemoteAdoptResult(
    bool Ok,
    AdoptedSessionDto? Session = null,
    string? Error = null,
    string? Message = null,
    int StatusCode = 0);

/// <summary>
/// Hub'dan gelen oturum adopt cevabı.
/// </summary>
public sealed record RemoteAdoptResponse(
    bool Ok,
    AdoptedSessionDto? Session,
    string? Error,
    string? Message);

namespace RalteTor.Edge.Core;

/// <summary>
/// Tek bir kapanmış seans özeti.
/// </summary>
/// <param name="IsTransferred">Bu seans hesap devri sonucu açılan (transfer edilen) seans mı?</param>
/// <param name="FreeReason">Serbest seans gerekçesi.</param>
public sealed record SessionRow(
    long Id,
    string TableName,
    string TariffName,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int Minutes,
    decimal Total,
    decimal Discount,
    decimal Paid,
    bool IsFree,
    string PaymentMethods,
    long TableId = 0,
    DateTimeOffset? RefundedAt = null,
    IReadOnlyList<SessionTariffPeriodView>? TariffPeriods = null,
    long? CustomerId = null,
    decimal OrderTotal = 0m,
    decimal UsageTotal = 0m,
    string? Cashier = null,
    string? Zone = null,
    bool IsCancelled = false,
    decimal? AttributedAmount = null,
    bool IsTransferred = false,
    string? FreeReason = null,
    decimal TransferredUsageTotal = 0m)
{
    /// <summary>
    /// Declaring this property by hand replaces the one the record would generate, so it must stay
    /// assigned from the constructor parameter; otherwise TransferredUsageTotal would always read
    /// 0. It remains init-only, so a with-expression can still override it.
    /// </summary>
    public decimal TransferredUsageTotal { get; init; } = TransferredUsageTotal;
}

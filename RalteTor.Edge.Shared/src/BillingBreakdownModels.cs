using System;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Tek bir süre devrinin orijinal (kaynak) masadan alındığı anı ve süresi.
/// </summary>
public sealed record BreakdownTransferInput(
    string FromTable,
    string TariffName,
    int Minutes,
    decimal Amount,
    DateTimeOffset At = default);

/// <summary>
/// Bir sipariş kalemi ve varsa adisyon devrinden gelen kaynak masa.
/// <para><see cref="ProductId"/> kaynak ürün kartının anahtarıdır; <see cref="UnitPrice"/> ise
/// satırın birim fiyatıdır.</para>
/// </summary>
public sealed record BreakdownOrderLineInput(
    long OrderId,
    long ItemId,
    string Name,
    int Quantity,
    decimal LineTotal,
    string? TransferredFromTable = null,
    long? ProductId = null,
    decimal UnitPrice = 0m);

/// <summary>Detayın alt "sayı = mağaza dökümü" satırları için basitleştirilmiş çift.</summary>
public sealed record BreakdownKeyValueLine(string Left, string Right);

/// <summary>
/// Tek bir oyun dönemi (mevcut/geçmiş) gösterim satırı.
/// </summary>
public sealed record BreakdownPeriodLine(
    long TariffId,
    string TariffName,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    int Minutes,
    decimal Amount,
    bool IsHistorical,
    string Label,
    string PanelLabel,
    string PeriodsGroupLabel)
{
    /// <summary>
    /// N2 follows the current thread culture, so the separators change with it. For 1234.5 it gives
    /// "₺1.234,50" under tr-TR and "₺1,234.50" under the invariant culture. Always two decimal
    /// places, with the sign in front.
    /// </summary>
    public string AmountText => $"₺{Amount:N2}";
    /// <summary>
    /// Same number, with the sign after it and a space, e.g. "1.234,50 ₺" under tr-TR.
    /// </summary>
    public string PanelAmountText => $"{Amount:N2} ₺";
}

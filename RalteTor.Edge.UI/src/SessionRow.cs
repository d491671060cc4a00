using System;
using System.Collections.Generic;

namespace RalteTor.Edge.UI;

/// <summary>
/// Typed, immutable model of one edge-side session.
/// </summary>
internal sealed record SessionRow(
    long Id,
    decimal LiveAmount,
    int ActiveSeconds,
    int? RemainingSeconds,
    int Status,
    string CustomerName,
    decimal PrepaidAmount = 0m,
    decimal TransferredAmount = 0m,
    string? TransferredFrom = null,
    decimal OpenOrdersTotal = 0m,
    long? CustomerId = null,
    List<PeriodRow>? Periods = null,
    decimal PaidAmount = 0m,
    long TariffId = 0,
    int PlayerCount = 1,
    string? TariffName = null,
    decimal? CustomerDiscountPercent = null,
    List<TransferRow>? Transfers = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? ArrivedAt = null,
    bool IsAutoPaused = false,
    DateTimeOffset? AutoPauseEndsAt = null,
    int? AutoPauseRemainingSeconds = null,
    bool CustomerHasLoyaltyCard = false,
    string? CustomerTierName = null,
    DateTimeOffset? PausedAt = null,
    decimal OpeningFee = 0m)
{
    /// <summary>Live amount plus open orders plus transferred amount.</summary>
    public decimal RunningTotal => LiveAmount + OpenOrdersTotal + TransferredAmount;
}

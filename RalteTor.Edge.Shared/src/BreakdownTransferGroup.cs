using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// PC check-in detayında bir kaynak masadan (örn. "Çözüm 7") aktarılan borç kalemlerinin
/// grubunu taşır. Fiş ekranı ve düzen paneli bu satır dizisini olduğu gibi render eder.
/// </summary>
public sealed record BreakdownTransferGroup(
    string FromTable,
    string FromTableAblative,
    string HeaderTitle,
    DateTimeOffset? TransferredAt,
    string TransferredAtNote,
    IReadOnlyList<BreakdownTransferTimeLine> TimeRows,
    IReadOnlyList<BreakdownOrderLineInput> OrderLines,
    decimal TimeSubtotal,
    decimal OrdersSubtotal,
    decimal GroupSubtotal)
{
    /// <summary>
    /// Uses the receipt style with ₺ in front, unlike PanelAmountText. N2 follows the current
    /// culture, so 1234.5 shows as "₺1.234,50" under tr-TR.
    /// </summary>
    public string SubtotalText => $"₺{GroupSubtotal:N2}";
}

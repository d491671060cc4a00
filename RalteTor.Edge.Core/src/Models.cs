/*
 * Immutable positional records carry report results: totals for a period, a date-range report that
 * nests those totals with payment and daily breakdowns, and per-sale, per-hour and per-table rows.
 */
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Core
{
    // ── Reportes de Negocio (Historial y Analítica) ──────────────────────
    public sealed record PeriodTotals(int Sessions, int Minutes, decimal SessionRevenue, decimal OrderRevenue, decimal TotalRevenue, decimal Discount = 0);
    public sealed record RangeReport(DateTime Start, DateTime End, PeriodTotals Totals, List<RevenueLineItem> PaymentDistribution, List<DayBucket> Daily);
    /// <summary>
    /// CustomerName and RefundedAt are nullable, so a sale row may lack either value.
    /// </summary>
    public sealed record QuickSaleRow(long Id, DateTimeOffset CreatedAt, string Summary, decimal Total, decimal Discount, string PaymentMethod, string? CustomerName, DateTimeOffset? RefundedAt);
    public sealed record HourBucket(int Hour, string Label, int Sessions, decimal Revenue);
    public sealed record TableUsage(long TableId, string Name, int Sessions, int Minutes, decimal Revenue);
}

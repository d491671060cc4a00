/*
 * Immutable positional records carry a report summary of totals, counts and grouped lines, with
 * revenue breakdowns held as label, amount and count rows.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace RalteTor.Edge.UI;

/// <summary>
/// Values after LowStock are optional: if omitted, CouponUsage, ByTariff and ByTableType are null
/// and every other added field is zero.
/// </summary>
internal sealed record ReportSummaryDto(
    string Date,
    decimal Revenue,
    decimal Discounts,
    int PaymentCount,
    int ClosedSessions,
    int ActiveSessions,
    int PaidOrders,
    int PendingOutbox,
    List<ReportLineDto> ByMethod,
    List<ReportLineDto> TopProducts,
    List<ReportLineDto> LowStock,
    List<ReportLineDto>? CouponUsage = null,
    decimal SessionRevenue = 0m,
    decimal OrderRevenue = 0m,
    decimal RentalRevenue = 0m,
    List<RevenueLineDto>? ByTariff = null,
    List<RevenueLineDto>? ByTableType = null,
    decimal BilledRevenue = 0m,
    decimal CollectedRevenue = 0m,
    decimal ReceivableRevenue = 0m,
    int FreeSessionsCount = 0,
    decimal FreeAmount = 0m);

internal sealed record RevenueLineDto(string Label, decimal Amount, int Count);

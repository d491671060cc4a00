using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Sync;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Core;

/// <summary>
/// Daily report payload; Revenue, Discounts and per-source totals are the day's figures for Date.
/// Billed and Collected can differ because a session closed today may be unpaid, and money received
/// today may settle an earlier session. Collected stays null unless set, so callers must handle its
/// absence.
/// </summary>
public sealed record ReportSummary(
    string Date,
    decimal Revenue,
    decimal Discounts,
    int PaymentCount,
    int ClosedSessions,
    int ActiveSessions,
    int PaidOrders,
    int PendingOutbox,
    List<ReportLine> ByMethod,
    List<ReportLine> TopProducts,
    List<ReportLine> LowStock,
    decimal SessionRevenue,
    decimal OrderRevenue,
    decimal RentalRevenue,
    List<RevenueLineItem> ByTariff,
    List<RevenueLineItem> ByTableType,
    List<ReportLine> CouponUsage,
    // Accrual-vs-cash split for the day
    decimal BilledRevenue,      // value of sessions that CLOSED today (accrual)
    decimal CollectedRevenue,   // money actually received today (cash)
    decimal ReceivableRevenue,  // closed-today value still not paid (billed − paid)
    // Sessions closed today that ran as FREE (no charge, no money moved)
    int FreeSessionsCount,
    decimal FreeAmount,
    CollectedBreakdown? Collected = null);

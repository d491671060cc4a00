/*
 * Declares immutable records nested in the reports window that carry report figures: totals by
 * payment method, per-day and per-hour activity, per-table usage, and a time-zone diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Cursors = System.Windows.Input.Cursors;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Note defaults to null, so callers may leave it out.
    /// </summary>
    private sealed record MethodDto(string Label, decimal Amount, int Count, string? Note = null);
    /// <summary>
    /// TotalRevenue is its own field, so nothing in this record ties it to SessionRevenue plus
    /// OrderRevenue.
    /// </summary>
    private sealed record DayDto(DateTime Date, string Label, int Sessions,
                                 decimal SessionRevenue, decimal OrderRevenue, decimal TotalRevenue);
    private sealed record RangeDto(DateTime Start, DateTime End,
                                   TotalsDto Totals,
                                   List<MethodDto> PaymentDistribution,
                                   List<DayDto> Daily);

    private sealed record HourDto(int Hour, string Label, int Sessions, decimal Revenue);

    private sealed record DiagDto(DiagTimeZoneDto? TimeZone);
    /// <summary>
    /// BusinessDayStartHour is a plain int with no range check in this record.
    /// </summary>
    private sealed record DiagTimeZoneDto(string? Tenant, int BusinessDayStartHour);
    private sealed record TableUsageDto(long TableId, string Name, int Sessions, int Minutes, decimal Revenue);
}

/*
 * Declares the private record types nested in ReportsWindow that hold report data: a daily summary
 * with its text lines and collection breakdown, aggregate totals, a labelled revenue focus choice,
 * and a generic wrapper that pairs a possibly null value with an error text.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.SolidColorBrush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow : FluentWindow
{
    private sealed record RevenueFocusOption(RevenueFocus Value, string Label);
    /// <summary>
    /// Pairs a nullable Value with an Error string, so one object can carry data, a failure
    /// message, or both.
    /// </summary>
    private sealed record Fetch<T>(T? Value, string Error);
    private sealed record LineDto(string Left, string Right);

    /// <summary>
    /// Collected is the only optional member and defaults to null, so a summary built without it
    /// still constructs.
    /// </summary>
    private sealed record SummaryDto(
        string Date,
        decimal Revenue,
        decimal BilledRevenue,
        decimal CollectedRevenue,
        decimal ReceivableRevenue,
        int FreeSessionsCount,
        decimal FreeAmount,
        decimal Discounts,
        int ClosedSessions,
        int ActiveSessions,
        List<LineDto> ByMethod,
        List<LineDto> TopProducts,
        List<LineDto> LowStock,
        CollectedDto? Collected = null);

    private sealed record CollectedDto(
        decimal FromTodaySessions,
        decimal FromEarlier,
        decimal Refunds,
        decimal ChangeGiven,
        decimal Total);

    /// <summary>
    /// Discount defaults to 0 when it is not supplied.
    /// </summary>
    private sealed record TotalsDto(
        int Sessions,
        int Minutes,
        decimal SessionRevenue,
        decimal OrderRevenue,
        decimal TotalRevenue,
        decimal Discount = 0);
}

/*
 * Holds the view models for the reports screen. Each one is a small class whose values are set
 * once through init-only properties and are already formatted as text. TotalsVm strings default to
 * "—", so an unset total shows a dash, while the other classes default their strings to empty.
 */
using System.Windows;

namespace RalteTor.Edge.UI;

// Raporlar ekranının görünüm modelleri.

public sealed class ReportLineVm { public string Left { get; init; } = ""; public string Right { get; init; } = ""; }
/// <summary>
/// BarHeight is the only numeric property among these models. Label, ValueText and Tip are
/// ready-made strings.
/// </summary>
public sealed class BarVm { public double BarHeight { get; init; } public string Label { get; init; } = ""; public string ValueText { get; init; } = ""; public string Tip { get; init; } = ""; }
public sealed class TotalsVm
{
    public string SessionsText { get; init; } = "—";
    public string MinutesText { get; init; } = "—";
    public string SessionRevenueText { get; init; } = "—";
    public string OrderRevenueText { get; init; } = "—";
    public string DiscountText { get; init; } = "—";
    public string TotalRevenueText { get; init; } = "—";
}
public sealed class DayRowVm { public string DateText { get; init; } = ""; public string SessionsText { get; init; } = ""; public string SessionRevenueText { get; init; } = ""; public string OrderRevenueText { get; init; } = ""; public string TotalRevenueText { get; init; } = ""; }
/// <summary>
/// NoteVisibility defaults to Collapsed on its own, so filling NoteText does not change that value.
/// Whoever creates the object must set it explicitly.
/// </summary>
public sealed class MethodVm { public string Label { get; init; } = ""; public string AmountText { get; init; } = ""; public string CountText { get; init; } = ""; public string NoteText { get; init; } = ""; public Visibility NoteVisibility { get; init; } = Visibility.Collapsed; }
/// <summary>
/// All three values arrive preformatted, with no raw usage or revenue numbers kept.
/// </summary>
public sealed class TableUsageVm { public string Name { get; init; } = ""; public string UsageText { get; init; } = ""; public string RevenueText { get; init; } = ""; }

/*
 * Read-only row and option models that WPF report views bind to, one class per grid: sessions,
 * quick sales, shifts, cash movements and product totals, plus the small option types used by
 * report filters. Most values arrive as preformatted text through init-only properties, so each
 * row is filled once when it is built and not changed afterwards. Only a few display properties
 * are computed: strike-through and brush choice on totals, which depend on the refund and cancel
 * flags.
 */
using System.Runtime.CompilerServices;

namespace RalteTor.Edge.UI;

public sealed partial class SessionRowVm
{
    public long Id { get; init; }
    public string CashierName { get; init; } = string.Empty;
    public string TableName { get; init; } = string.Empty;
    public string TariffName { get; init; } = string.Empty;
    public string UsageText { get; init; } = string.Empty;
    public string OrderText { get; init; } = string.Empty;
    public string StartText { get; init; } = string.Empty;
    public string EndText { get; init; } = string.Empty;
    public string DurationText { get; init; } = string.Empty;
    public string EndedText { get; init; } = string.Empty;
    public string NetText { get; init; } = string.Empty;
    public string DiscountText { get; init; } = string.Empty;
    public string GrossText { get; init; } = string.Empty;
    /// <summary>
    /// Total is kept as a raw decimal next to the formatted amount texts, so code can still do
    /// arithmetic with it.
    /// </summary>
    public decimal Total { get; init; }
    public string MethodText { get; init; } = string.Empty;
    public bool IsRefunded { get; init; }
    public bool IsCancelled { get; init; }
    public bool IsTransferred { get; init; }
    /// <summary>
    /// Only a refund or a cancellation counts. A session with just IsTransferred true keeps the
    /// normal "Ink" brush and no strike-through.
    /// </summary>
    private bool IsExcludedFromRevenue => IsRefunded || IsCancelled;
    public System.Windows.TextDecorationCollection? TotalDecorations => IsExcludedFromRevenue ? System.Windows.TextDecorations.Strikethrough : null;
    /// <summary>
    /// The brush is looked up in Application.Current.Resources on every read, so it needs a running
    /// Application. It uses the "Ink3" key when the session is excluded from revenue and "Ink"
    /// otherwise.
    /// </summary>
    public System.Windows.Media.Brush TotalBrush => (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[IsExcludedFromRevenue ? "Ink3" : "Ink"];
    /// <summary>
    /// These visibilities default to Collapsed, so each marker or action stays hidden unless the
    /// code building the row sets it.
    /// </summary>
    public System.Windows.Visibility RefundVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility RefundedVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    public string RefundedText { get; init; } = string.Empty;
    public System.Windows.Visibility CancelledVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility TransferredVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility ReopenVisibility { get; init; } = System.Windows.Visibility.Collapsed;
}

public sealed partial class QuickSaleRowVm
{
    public long Id { get; init; }
    public string TimeText { get; init; } = string.Empty;
    public string SummaryText { get; init; } = string.Empty;
    public string SummaryTip { get; init; } = string.Empty;
    public string MethodText { get; init; } = string.Empty;
    public string DiscountText { get; init; } = string.Empty;
    public string NetText { get; init; } = string.Empty;
    public bool IsRefunded { get; init; }
    /// <summary>
    /// Quick sales have no cancel state, so only IsRefunded drives the strike-through and the
    /// "Ink3" brush.
    /// </summary>
    public System.Windows.TextDecorationCollection? TotalDecorations => IsRefunded ? System.Windows.TextDecorations.Strikethrough : null;
    public System.Windows.Media.Brush TotalBrush => (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[IsRefunded ? "Ink3" : "Ink"];
    public System.Windows.Visibility RefundVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility RefundedVisibility { get; init; } = System.Windows.Visibility.Collapsed;
    public string RefundedText { get; init; } = string.Empty;
}

public sealed partial class ShiftRowVm
{
    public long Id { get; init; }
    public string OpenedBy { get; init; } = string.Empty;
    public string OpenedText { get; init; } = string.Empty;
    public string ClosedText { get; init; } = string.Empty;
    public string OpeningText { get; init; } = string.Empty;
    public string ExpectedText { get; init; } = string.Empty;
    public string CountedText { get; init; } = string.Empty;
    public string VarianceText { get; init; } = string.Empty;
    public bool IsShort { get; init; }
    /// <summary>
    /// This property has no initializer, so it takes default(Visibility), which is Visible. The
    /// other rows' visibilities start Collapsed instead.
    /// </summary>
    public System.Windows.Visibility OpenVisibility { get; init; }
}

public sealed class MovementRowVm
{
    public string TimeText { get; init; } = string.Empty;
    public string LabelText { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    /// <summary>
    /// The direction is a separate flag, so the view can style inflows and outflows without parsing
    /// AmountText.
    /// </summary>
    public bool IsInflow { get; init; }
}

public sealed class ProductReportRowVm
{
    public string Name { get; init; } = string.Empty;
    public string QuantityText { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
}

public sealed record FilterTextOption(string Value, string Label);
/// <summary>
/// Id is nullable, so an option can carry a label with no id behind it.
/// </summary>
public sealed record FilterIdOption(long? Id, string Label);
public sealed record StaffFilterDto(long Id, string Name);

public sealed class ZoneOptionVm
{
    /// <summary>
    /// Name is fixed when the object is constructed. Only IsSelected can change afterwards.
    /// </summary>
    public ZoneOptionVm(string name) => Name = name;
    public string Name { get; }
    public bool IsSelected { get; set; }
}

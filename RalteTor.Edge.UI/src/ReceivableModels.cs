/*
 * View models for the receivables screens. Each ReceivableRowVm is one debt line, and each
 * ReceivableCustomerVm summarises one customer's open debt. Values are set once through init, and
 * every text or brush property is computed from them on read, using ReceivablesWindow.Money for
 * amounts and the current culture for dates.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RalteTor.Edge.UI;

/// <summary>Borç satırı: kapanan masa adisyonu (session) veya tek alacak kaydı (manuel).</summary>
public sealed class ReceivableRowVm
{
    public long SessionId { get; init; }
    public string SessionLocalUuid { get; init; } = string.Empty;
    public long CustomerId { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public string TableName { get; init; } = string.Empty;
    public DateTimeOffset ClosedAt { get; init; }
    public decimal TotalAmount { get; init; }
    public decimal PaidAmount { get; init; }
    public decimal RemainingAmount { get; init; }
    /// <summary>
    /// Kind defaults to "session". Only the exact ordinal "manual" makes IsManual true, which
    /// switches SourceText away from the table name.
    /// </summary>
    public string Kind { get; init; } = "session";
    public long ReceivableId { get; init; }
    public string? Note { get; init; }
    public bool IsManual => string.Equals(Kind, "manual", StringComparison.Ordinal);
    /// <summary>
    /// Converted to local time before formatting, so the display follows the machine's time zone.
    /// </summary>
    public string ClosedText => ClosedAt.ToLocalTime().ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture);
    public string TotalText => ReceivablesWindow.Money(TotalAmount);
    public string PaidText => ReceivablesWindow.Money(PaidAmount);
    public string RemainingText => ReceivablesWindow.Money(RemainingAmount);
    public string SourceText => IsManual ? "Cari (elle)" : TableName;
}

/// <summary>Cari borç özeti.</summary>
public sealed class ReceivableCustomerVm
{
    public long CustomerId { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public string? Phone { get; init; }
    public decimal OpenDebt { get; init; }
    public int OpenCount { get; init; }
    public DateTimeOffset? LastActivityAt { get; init; }
    /// <summary>
    /// Zero or negative debt both count as settled.
    /// </summary>
    public bool IsSettled => OpenDebt <= 0m;
    public string DebtText => ReceivablesWindow.Money(OpenDebt);
    public string PhoneText => string.IsNullOrWhiteSpace(Phone) ? "—" : Phone!;
    /// <summary>
    /// Null parts, such as a missing phone or activity date, are dropped before joining, so no
    /// stray separators appear.
    /// </summary>
    public string MetaText => string.Join(" · ",
        new[]
        {
            string.IsNullOrWhiteSpace(Phone) ? null : Phone,
            IsSettled ? "borcu kapandı" : $"{OpenCount} açık borç",
            LastActivityAt?.ToLocalTime().ToString("dd.MM.yy", CultureInfo.CurrentCulture),
        }.Where(part => part != null));
    /// <summary>
    /// The brush key depends only on IsSettled and is looked up from the window's theme resources.
    /// </summary>
    public Brush DebtBrush => ReceivablesWindow.ThemeBrush(IsSettled ? "Ink3" : "StExpired");
}

/*
 * Display rows for customer screens: the customer list, past sessions, the balance ledger, points
 * history and the account statement. Each class holds init-only data and adds read-only text
 * properties for binding. These properties turn times into local time, pass amounts to
 * CustomersWindow.Money and map reason, type and method codes to Turkish labels. Unknown codes are
 * shown as they are. The two records describe the JSON shape of a points history response: a point
 * total and a list of movements.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Shared;
using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>Müşteri listesi satırı.</summary>
public sealed class CustomerRowVm
{
    public long Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Phone { get; init; }

    /// <summary>
    /// A null, empty or whitespace-only phone shows an em dash. The null-forgiving operator only
    /// applies after that check has already ruled out null.
    /// </summary>
    public string PhoneText => string.IsNullOrWhiteSpace(Phone) ? "—" : Phone!;

    public string? Email { get; init; }

    public decimal Balance { get; init; }

    public string BalanceText => CustomersWindow.Money(Balance);

    /// <summary>
    /// Only a strictly positive balance counts, so a zero or negative balance gives false.
    /// </summary>
    public bool HasBalance => Balance > 0;

    public int LoyaltyPoints { get; init; }

    /// <summary>Ziyaret sayısı.</summary>
    public int VisitCount { get; init; }

    /// <summary>Son ziyaretin tarihi; yoksa <c>null</c>.</summary>
    public System.DateTimeOffset? LastVisitAt { get; init; }

    /// <summary>
    /// Converts to the machine's local offset before formatting day.month.year; a missing visit
    /// shows a dash.
    /// </summary>
    public string LastVisitText =>
        LastVisitAt is { } at ? at.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.CurrentCulture) : "—";

    public System.DateTimeOffset? BirthDate { get; init; }

    /// <summary>
    /// Bulutla henüz eşlenmemiş yerel müşteri.
    /// </summary>
    public bool PendingCloud { get; init; }

    /// <summary>
    /// Turns the flag into a WPF Visibility so a marker can bind to it directly. Collapsed removes
    /// the marker from layout instead of leaving an empty gap.
    /// </summary>
    public System.Windows.Visibility PendingVisibility =>
        PendingCloud ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public string? Notes { get; init; }
}

/// <summary>Müşterinin geçmiş oturumu, en yeni önce.</summary>
public sealed class CustomerSessionVm
{
    public System.DateTimeOffset StartedAt { get; init; }

    public string DateText => StartedAt.ToLocalTime().ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture);

    public string TableName { get; init; } = string.Empty;

    public int Minutes { get; init; }

    /// <summary>
    /// Uses integer division: 45 gives "45dk", and 135 gives 135/60 = 2 and 135%60 = 15, so "2s
    /// 15dk".
    /// </summary>
    public string DurationText => Minutes < 60 ? $"{Minutes}dk" : $"{Minutes / 60}s {Minutes % 60}dk";

    public decimal Total { get; init; }

    public string TotalText => CustomersWindow.Money(Total);
}

/// <summary>Bakiye defteri satırı.</summary>
public sealed class LedgerRowVm
{
    /// <summary>Pozitif değer para girişidir.</summary>
    public decimal Delta { get; init; }

    public decimal BalanceAfter { get; init; }

    public System.DateTimeOffset CreatedAt { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// Zero counts as a credit here, in the same way that DeltaText gives zero a plus sign.
    /// </summary>
    public bool IsCredit => Delta >= 0;

    /// <summary>
    /// The sign is chosen first and only the magnitude is formatted, so -12.5 becomes "-" followed
    /// by Money(12.5).
    /// </summary>
    public string DeltaText => (Delta >= 0 ? "+" : "-") + CustomersWindow.Money(System.Math.Abs(Delta));

    public string AfterText => CustomersWindow.Money(BalanceAfter);

    public string ReasonText => Reason switch
    {
        "topup" => "Bakiye yükleme",
        "spend" => "Harcama",
        "refund" => "İade",
        "adjustment" => "Düzeltme",
        _ => Reason,
    };
}

/// <summary>
/// <b>Yerel</b> puan defteri yanıtı.
/// </summary>
internal sealed record PointsHistoryResponse(int Points, List<PointsHistoryMovement> Movements);

/// <summary>Tek puan hareketi.</summary>
internal sealed record PointsHistoryMovement(
    int Delta,
    string Reason,
    int PointsAfter,
    decimal? MonetaryValue,
    System.DateTimeOffset CreatedAt);

/// <summary>
/// Müşterinin puan defteri satırı.
/// </summary>
public sealed class PointsHistoryRowVm
{
    public long Id { get; init; }

    public int Delta { get; init; }

    public int BalanceAfter { get; init; }

    public string Type { get; init; } = string.Empty;

    public decimal MonetaryValue { get; init; }

    public string? Reason { get; init; }

    public long? SessionId { get; init; }

    public System.DateTimeOffset CreatedAt { get; init; }

    public string DateText => CreatedAt.ToLocalTime()
        .ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture);

    public bool IsPositive => Delta >= 0;

    /// <summary>
    /// Only non-negative values get an explicit plus sign, so 0 gives "+0 p" and -5 gives "-5 p",
    /// using the number's own minus sign.
    /// </summary>
    public string DeltaText => (Delta >= 0 ? "+" : "") + Delta.ToString(CultureInfo.CurrentCulture) + " p";

    public string AfterText => BalanceAfter.ToString(CultureInfo.CurrentCulture) + " p";

    /// <summary>
    /// İşlem türünün okunur adı.
    /// </summary>
    public string TypeLabel => Type switch
    {
        "earn" => "Kazanım",
        "redeem" => "Kullanım",
        "adjust" or "adjustment" => "Düzeltme",
        "reversal" or "refund" => "İade",
        _ => Type,
    };

    /// <summary>
    /// Türün etiketini, varsa hareketin sebebiyle birlikte gösterir.
    /// </summary>
    public string TypeText =>
        string.IsNullOrWhiteSpace(Reason) ? TypeLabel : TypeLabel + " · " + Reason;
}

/// <summary>
/// Hesap dökümü satırı.
/// </summary>
public sealed class AccountLedgerVm
{
    public string Kind { get; init; } = "session";

    public System.DateTimeOffset At { get; init; }

    public string DateText => At.ToLocalTime().ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture);

    public string Description { get; init; } = string.Empty;

    public string? Method { get; init; }

    /// <summary>
    /// The constant patterns are checked before the length pattern, so known methods get a Turkish
    /// label. Any other non-empty method is appended raw, and a null or empty method leaves the
    /// description unchanged.
    /// </summary>
    public string DescriptionText => Method switch
    {
        "cash" => Description + " · Nakit",
        "card" => Description + " · Kart",
        "balance" => Description + " · Bakiye",
        "credit" => Description + " · Veresiye",
        { Length: > 0 } m => Description + " · " + m,
        _ => Description,
    };

    public decimal Debt { get; init; }

    public decimal Balance { get; init; }

    public decimal Payment { get; init; }

    /// <summary>
    /// Debt and payment cells stay blank unless the value is above zero, while the balance is
    /// always formatted.
    /// </summary>
    public string DebtText => Debt > 0 ? CustomersWindow.Money(Debt) : string.Empty;

    public string PaymentText => Payment > 0 ? CustomersWindow.Money(Payment) : string.Empty;

    public string BalanceText => CustomersWindow.Money(Balance);
}

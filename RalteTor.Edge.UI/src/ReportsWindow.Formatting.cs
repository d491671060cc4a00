/*
 * Converts backend report data into display text and view models for the reports window. Amounts
 * use the current culture with a ₺ suffix for screen text, and a fixed invariant form for file
 * output. Daily totals become chart bars scaled against the busiest day, and payment-method rows
 * fill a list and a one-line summary. The file also reads a scope-refusal message from an error
 * response, escapes CSV cells and computes the previous calendar month.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalteTor.Edge.Shared;
using Clipboard = System.Windows.Clipboard;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow : FluentWindow
{
    /// <summary>
    /// Web defaults read camelCase property names case-insensitively, matching the lower-case keys
    /// checked in ScopeRefusalAsync.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    static async Task<string?> ScopeRefusalAsync(HttpResponseMessage response)
    {
        // The backend's 403 body: { code:"REPORT_SCOPE", error:"<the Turkish field sentence>" }.
        // The error travels verbatim; an un-parseable body yields null.
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.TryGetProperty("code", out var code) &&
                code.GetString() == "REPORT_SCOPE" &&
                body.TryGetProperty("error", out var error) &&
                error.GetString() is { Length: > 0 } sentence)
            {
                // A sentence is returned only when the code matches exactly and the error is a
                // non-empty string.
                return sentence;
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static List<BarVm> ToBars(List<DayDto> daily)
    {
        // An empty list would make Max throw, so the peak falls back to 0, which Scale turns into
        // minimum-height bars.
        var peak = daily.Count == 0 ? 0 : daily.Max(d => d.TotalRevenue);
        // Days with zero revenue show no value label. With a peak of 2000 and a day at 1000, the
        // bar is half of MaxBarHeight and its label is Compact's 1 plus "b".
        return daily.Select(d => new BarVm
        {
            Label = d.Label,
            ValueText = d.TotalRevenue == 0 ? "" : Compact(d.TotalRevenue),
            Tip = $"{d.Date:dd.MM.yyyy} · {d.Sessions} oturum · {Money(d.TotalRevenue)}",
            BarHeight = Scale(d.TotalRevenue, peak),
        }).ToList();
    }

    /// <summary>
    /// The date text comes from the caller instead of day.Label, so one DTO can be shown with a
    /// different date format.
    /// </summary>
    static DayRowVm ToDayRow(DayDto day, string label) => new()
    {
        DateText = label,
        SessionsText = day.Sessions.ToString(CultureInfo.CurrentCulture),
        SessionRevenueText = Money(day.SessionRevenue),
        OrderRevenueText = Money(day.OrderRevenue),
        TotalRevenueText = Money(day.TotalRevenue),
    };

    static TotalsVm ToTotals(TotalsDto totals) => new()
    {
        SessionsText = totals.Sessions.ToString(CultureInfo.CurrentCulture),
        MinutesText = DurationLabel.Format(totals.Minutes),
        SessionRevenueText = Money(totals.SessionRevenue),
        OrderRevenueText = Money(totals.OrderRevenue),
        DiscountText = Money(totals.Discount),
        TotalRevenueText = Money(totals.TotalRevenue),
    };

    static ReportLineVm ToLine(LineDto line) => new() { Left = line.Left, Right = line.Right };

    /// <summary>Grafik çubuk boyu (en az 2).</summary>
    static double Scale(decimal value, decimal peak) =>
        peak <= 0 ? 2 : Math.Max(2, (double)(value / peak) * MaxBarHeight);

    /// <summary>Para metni, yerel ayarla ve ₺ ile.</summary>
    static string Money(decimal value) => Plain(value) + " ₺";

    /// <summary>Binlik/ondalık, para sembolsüz, yerel ayar.</summary>
    static string Plain(decimal value) =>
        value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>İşaretli para metni.</summary>
    static string Signed(decimal value) =>
        (value >= 0 ? "+" : "-") + Money(Math.Abs(value));

    /// <summary>Dosyaya yazılan tutar: iki ondalık, kültürden bağımsız.</summary>
    static string Amount(decimal value) =>
        value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Çubuk üstü kısa tutar: 1000 ve üstü "b" ile.</summary>
    static string Compact(decimal value) =>
        value >= 1000
            ? (value / 1000).ToString("0.#", CultureInfo.CurrentCulture) + "b"
            : value.ToString("0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Only "in" and "sale" count as inflow; "out" and any unknown type are treated as outflow.
    /// </summary>
    static bool Inflow(string type) => type is "in" or "sale";

    static string MovementLabel(MovementDto movement)
    {
        var kind = movement.Type switch
        {
            "sale" => "Satış",
            "in" => "Kasaya giriş",
            "out" => "Kasadan çıkış",
            _ => movement.Type,
        };
        // A note takes precedence over the payment method. A null method becomes "", which
        // MethodLabel shows as "—".
        var detail = string.IsNullOrWhiteSpace(movement.Note)
            ? MethodLabel(movement.PaymentMethod ?? "")
            : movement.Note;
        // The kind appears alone only when the detail is whitespace, such as a method of spaces; a
        // sale with no note or method reads "Satış · —".
        return string.IsNullOrWhiteSpace(detail) ? kind : kind + " · " + detail;
    }

    void RenderRangeMethods(List<MethodDto>? methods)
    {
        // Both the list and the summary are cleared so figures from an earlier range do not stay
        // on screen.
        if (methods is null || methods.Count == 0)
        {
            RangeMethods.ItemsSource = null;
            RangeMethodsSummary.Text = "";
            return;
        }

        RangeMethods.ItemsSource = methods.Select(m => new MethodVm
        {
            Label = MethodLabel(m.Label).ToUpperInvariant(),
            AmountText = Money(m.Amount),
            CountText = $"{m.Count} işlem",
            NoteText = m.Note ?? "",
            NoteVisibility = string.IsNullOrEmpty(m.Note) ? Visibility.Collapsed : Visibility.Visible,
        }).ToList();

        // Methods with a zero amount are left out of the summary line but still appear in the list
        // above.
        RangeMethodsSummary.Text = string.Join("  ·  ", methods
            .Where(m => m.Amount != 0)
            .Select(m => MethodLabel(m.Label) + " " + Money(m.Amount)));
    }

    /// <summary>
    /// Unknown codes pass through unchanged, so a new backend method still shows up as its raw
    /// code.
    /// </summary>
    static string MethodLabel(string method) => method switch
    {
        "cash" => "Nakit",
        "card" => "Kart",
        "balance" => "Bakiye",
        "transfer" => "Havale/EFT",
        "credit" => "Veresiye",
        "other" => "Diğer",
        "" => "—",
        _ => method,
    };

    /// <summary>CSV hücresi: formül önekleri ' ile etkisizleştirilir, gerekirse tırnaklanır.</summary>
    static string Csv(string value)
    {
        // A leading =, +, -, @, tab or CR gets an apostrophe, so "-5" is written as '-5 and a
        // spreadsheet reads it as text.
        var cell = value.Length > 0 && "=+-@\t\r".IndexOf(value[0]) >= 0 ? "'" + value : value;
        if (cell.IndexOfAny([',', '"', '\r', '\n']) < 0)
            return cell;
        // Embedded quotes are doubled: a"b becomes "a""b".
        return "\"" + cell.Replace("\"", "\"\"") + "\"";
    }

    internal static (DateTime, DateTime) PreviousMonthRange(DateTime today)
    {
        var firstOfMonth = new DateTime(today.Year, today.Month, 1);
        // For any day in March this gives the first and last days of February, including a leap
        // day. A January date rolls back into the previous year's December, and the time of day is
        // dropped.
        return (firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1));
    }
}

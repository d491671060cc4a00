using System;
using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Gece kapatılmayı unutulan uzun açık masaları tespit eden alert'in iş kuralı.
/// BusinessDay DEĞİL, takvim süresi kullanılır: "uzun süredir açık" takvim mefhumu.
/// </summary>
public static class LongOpenSessionGuard
{
    public const string DialogTitle = "Bu hesap çok uzun süredir açık";

    /// <summary>Eşik yapıya gömülü — ayarlanabilir değil (karar: 16 saat).</summary>
    public static readonly TimeSpan Threshold = TimeSpan.FromHours(16);

    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// A clock skew that puts now before arrival yields zero rather than a negative duration.
    /// </summary>
    public static TimeSpan CalendarElapsed(DateTimeOffset arrivedAt, DateTimeOffset now)
        => now <= arrivedAt ? TimeSpan.Zero : now - arrivedAt;

    /// <summary>Tam 16 saat henüz uzun sayılmaz — eşiği aşmadan alert tetiklenmesin.</summary>
    public static bool IsLongOpen(DateTimeOffset arrivedAt, DateTimeOffset now)
        => CalendarElapsed(arrivedAt, now) > Threshold;

    /// <summary>Masa adı ("1") "Masa 1" biçimine getirilir.</summary>
    public static string FormatTableLabel(string? tableName, long tableId = 0)
    {
        var trimmed = tableName?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            // If there is no name, the id is used; an id of 0 or less gives the bare "Masa".
            return tableId > 0 ? $"Masa {tableId}" : "Masa";
        }

        // Names already starting with "Masa" (any case) are not prefixed again, so "masa 3" stays
        // as is and never becomes "Masa masa 3".
        return trimmed.StartsWith("Masa ", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "Masa", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"Masa {trimmed}";
    }

    public static string FormatDurationText(TimeSpan elapsed)
    {
        // Partial hours are dropped and negatives are floored to 0. 49.9 hours gives "2 gün 1
        // saattir açık".
        int totalHours = Math.Max(0, (int)Math.Floor(elapsed.TotalHours));
        int days = totalHours / 24;
        int hours = totalHours % 24;

        return days <= 0
            ? $"{totalHours} saattir açık"
            : $"{days} gün {hours} saattir açık";
    }

    public static string FormatAmountText(decimal amount)
    {
        // Rounding is half away from zero to 2 places, and negative totals show as ₺0,00. For
        // example, 12.345 shows as ₺12,35.
        decimal rounded = Math.Max(0m, Math.Round(amount, 2, MidpointRounding.AwayFromZero));
        return "₺" + rounded.ToString("N2", TrCulture);
    }

    /// <summary>
    /// Alert gövdesi — iptal önerisi metni sabit, pazarlık payı bırakmadan.
    /// </summary>
    public static string FormatWarningBody(string? tableName, long tableId, TimeSpan elapsed, decimal totalAmount)
        => FormatWarningBody(FormatTableLabel(tableName, tableId), FormatDurationText(elapsed), totalAmount);

    public static string FormatWarningBody(string tableLabel, string durationText, decimal totalAmount)
        => $"{tableLabel} · {durationText} · {FormatAmountText(totalAmount)}. Masa büyük olasılıkla kapatılmayı unutulmuş. Tahsil etmek yerine hesabı iptal etmeniz önerilir.";
}

namespace RalteTor.Edge.Shared;

using System.Globalization;

/// <summary>
/// A quote for a new session time limit. A <see cref="CurrentTotalMinutes"/> of null
/// means the session is currently indefinite.
/// </summary>
public sealed record TimeLimitQuote(
    int Minutes,
    DateTimeOffset EndsAt,
    string EndsAtLocal,
    decimal ChargeForMinutes,
    int ConsumedMinutes,
    int? CurrentTotalMinutes,
    decimal TimePrepaid,
    decimal HourlyRate,
    decimal MinCharge,
    bool AmountSupported,
    string AmountUnsupportedReason,
    decimal? Amount = null);

/// <summary>
/// The time-limit confirm rules that decide what the manager sees — extracted as pure
/// functions so the reduce-below-prepaid approval, the money preview, the amount chips,
/// and the confirm button's own verb are testable apart from a live sheet.
/// Money is rounded to two decimals, midpoint away from zero.
/// </summary>
public static class TimeLimitRules
{
    /// <summary>Inclusive upper bound for typed minutes.</summary>
    public const int MaxTypedMinutes = 24 * 60;

    /// <summary>One wording for the minutes field's error and helper, whichever chip source.</summary>
    public const string TypedMinutesError = "Süre 1 ile 1440 dakika arasında olmalı.";

    /// <summary>
    /// Fixed Turkish culture so money always shows comma decimals and dot grouping, whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>The four amount chips: starts from the half-hour value of the hourly tariff.</summary>
    public static IReadOnlyList<decimal> AmountChips(decimal? hourlyRate, decimal? minCharge)
    {
        // A null tariff is treated like zero, so it falls back to the fixed chips below.
        var rate = hourlyRate ?? 0m;
        if (rate <= 0)
        {
            // No tariff to derive a unit from. A handful of fixed amounts beats an empty sheet.
            return [50m, 100m, 150m, 200m];
        }

        // 25 TL steps up to an 80 TL tariff, 50 TL up to 200 TL, 100 TL above it.
        var unit = rate <= 80m ? 25m : rate <= 200m ? 50m : 100m;

        // Max(rate/2, MinCharge) rounded up to whole units, never below one unit.
        var halfHour = Math.Max(rate / 2m, Math.Max(0m, minCharge ?? 0m));
        // With a 60 TL tariff and no minimum, 30/25 rounds up to 2 units, giving chips 50, 75,
        // 100, 125; a tiny tariff still starts at one unit.
        var start = Math.Max(unit, Math.Ceiling(halfHour / unit) * unit);
        return [start, start + unit, start + 2 * unit, start + 3 * unit];
    }

    /// <summary>The minutes chips: whole half-hours from 30 to 180.</summary>
    public static readonly IReadOnlyList<int> MinuteChips = [30, 60, 90, 120, 150, 180];

    /// <summary>
    /// The typed minutes, or null — a value the confirm must never enable on.
    /// Only whole numbers from 1 to <see cref="MaxTypedMinutes"/> are accepted;
    /// out of range is a visible error, not a rounding.
    /// </summary>
    public static int? ParseMinutes(string? text)
        => int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            && minutes > 0 && minutes <= MaxTypedMinutes
                ? minutes
                : null;

    /// <summary>The amount chip or typed value, or null when it is not a strictly positive amount.</summary>
    public static decimal? ParsePositive(string? text)
    {
        // Null, empty and blank text all give null, so the confirm stays disabled.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // A Turkish operator types 150,50 or pastes ₺150,50 — neither survives
        // InvariantCulture unaided, and rejecting them is a dead button.
        var normalized = text.Replace("₺", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
        // Once a comma is present it is the decimal mark and any dot is grouping: "1.250,50"
        // becomes "1250.50"; without a comma a dot stays decimal, so "150.5" reads as 150.5.
        if (normalized.Contains(','))
        {
            // "1,2,3" becomes "1.2.3" and then fails to parse, which yields null rather than a
            // guess.
            normalized = normalized.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        }

        // Zero and negatives give null; three or more decimals are rounded, so 0.004 becomes 0 but
        // is still returned because the check runs before rounding.
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0
            ? Math.Round(amount, 2, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// The amount the new total bills beyond the time already prepaid — the money
    /// preview's number.
    /// </summary>
    public static decimal PrepaidDelta(decimal newTotal, decimal timePrepaid)
        // Never below zero.
        => Math.Max(0m, Math.Round(newTotal - timePrepaid, 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// True when the new limit cuts into time already paid for — the manager must
    /// approve. That is the case when the session is indefinite or the new total is
    /// below the current one, and the new charge stays under the prepaid amount.
    /// Adding minutes is always clean.
    /// </summary>
    public static bool RequiresManagerApproval(int newTotalMinutes, int? currentTotalMinutes, decimal newCharge, decimal timePrepaid)
        => (currentTotalMinutes is not { } current || newTotalMinutes < current)
            && timePrepaid > 0m
            && newCharge < timePrepaid;

    /// <summary>"Geçen 47 dk · Kalan 73 dk · şu anki toplam 120 dk" / "… · Süresiz".</summary>
    public static string StateLine(int consumedMinutes, int? currentTotalMinutes)
        => currentTotalMinutes is not { } total
            ? $"Geçen {consumedMinutes} dk · Süresiz"
            : $"Geçen {consumedMinutes} dk · {(total - consumedMinutes >= 0 ? $"Kalan {total - consumedMinutes} dk" : $"{consumedMinutes - total} dk aşıldı")} · şu anki toplam {total} dk";

    /// <summary>"+12:04 aşım" — the time run past the limit.</summary>
    public static string OverrunText(int overrunSeconds)
    {
        // Negative input shows "+0:00 aşım" instead of a minus sign; minutes are not zero-padded,
        // so 754 seconds reads "+12:34".
        var clamped = Math.Max(0, overrunSeconds);
        return $"+{clamped / 60}:{clamped % 60:00} aşım";
    }

    /// <summary>"⏸ Duraklatıldı · 4:55": the automatic pause label with its remaining tolerance.</summary>
    public static string AutoPauseText(int toleranceRemainingSeconds)
    {
        // Same minute:second layout as the overrun text, so both pause labels keep one shape.
        var clamped = Math.Max(0, toleranceRemainingSeconds);
        return $"⏸ Duraklatıldı · {clamped / 60}:{clamped % 60:00}";
    }

    /// <summary>
    /// "⏸ Duraklatıldı · kalan 38:20" / "… · geçen 12:20" / "… · +12:04 aşım":
    /// the manual pause label, with the same three-way split CounterText makes for
    /// the running clock.
    /// </summary>
    public static string ManualPauseText(int? remainingSeconds, int elapsedSeconds)
        => remainingSeconds switch
        {
            null => $"⏸ Duraklatıldı · geçen {ElapsedText(elapsedSeconds)}",
            <= 0 => $"⏸ Duraklatıldı · {OverrunText(-remainingSeconds.Value)}",
            _ => $"⏸ Duraklatıldı · kalan {RemainingText(remainingSeconds.Value)}"
        };

    /// <summary>Whole seconds as the clock the manager reads: "38:20", "00:05".</summary>
    public static string RemainingText(int remainingSeconds)
    {
        // Minutes are padded to two digits but never roll over into hours: 3900 seconds reads
        // "65:00".
        var clamped = Math.Max(0, remainingSeconds);
        return $"{clamped / 60:00}:{clamped % 60:00}";
    }

    /// <summary>Whole seconds as the runtime the manager reads: "12:04", "1:03:31".</summary>
    public static string ElapsedText(int elapsedSeconds)
    {
        // Hours appear only from one hour up; TotalHours is cast rather than the Hours part, so 25
        // hours reads "25:00:00", not "1:00:00".
        var span = TimeSpan.FromSeconds(Math.Max(0, elapsedSeconds));
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>
    /// The counter number with a time limit set: remaining while time is left,
    /// "+12:04 aşım" after, the plain running clock when no remainder is known.
    /// </summary>
    public static string CounterText(int? remainingSeconds, int elapsedSeconds)
        => remainingSeconds switch
        {
            null => ElapsedText(elapsedSeconds),
            <= 0 => OverrunText(-remainingSeconds.Value),
            _ => RemainingText(remainingSeconds.Value)
        };

    /// <summary>A tariff line's rate: "₺150/saat".</summary>
    public static string RateText(decimal hourlyRate)
        => Money(hourlyRate) + "/saat";

    /// <summary>"180 dk = ₺150 · 16:08'de biter" / "₺150 = 180 dk · 16:08'de biter".</summary>
    public static string PreviewLine(TimeLimitMode mode, TimeLimitQuote quote, DateTime endsAtLocal)
    {
        // The end clock takes its Turkish locative suffix from the time text, as in "16:08'de".
        var at = $"{TurkishSuffix.WithClockLocative(endsAtLocal)} biter";
        return mode == TimeLimitMode.Amount && quote.Amount is { } amount
            ? $"{Money(amount)} = {quote.Minutes} dk · {at}"
            : $"{quote.Minutes} dk = {Money(quote.ChargeForMinutes)} · {at}";
    }

    /// <summary>A lira amount: "₺150" when whole, "₺150,50" otherwise.</summary>
    public static string Money(decimal amount)
        => "₺" + ((amount % 1m != 0m) ? amount.ToString("N2", Tr) : amount.ToString("N0", Tr));

    /// <summary>"Süreyi 60 dk'ya Çıkar" / "₺50'ye İndir (100 dk)" / "Süresiz Yap":
    /// direction is relative to the CURRENT end, and a new total equal to the
    /// current one gets a plain "Uygula".</summary>
    public static string ConfirmText(TimeLimitMode mode, int? newTotalMinutes, int? currentTotalMinutes, decimal? amount = null)
    {
        // Unlimited wins before any total is checked, since it has no minutes to compare.
        if (mode == TimeLimitMode.Unlimited)
        {
            return "Süresiz Yap";
        }

        // With no parsed total there is no direction to name, so the neutral verb is shown.
        if (newTotalMinutes is not { } total)
        {
            return "Uygula";
        }

        // The amount wording only applies once an amount is parsed; otherwise the minutes wording
        // below is used.
        if (mode == TimeLimitMode.Amount && amount is { } money)
        {
            if (currentTotalMinutes == total)
            {
                return "Uygula";
            }

            // An indefinite current session counts as raising; a total equal to the current one
            // was already handled above.
            return $"{TurkishSuffix.WithDative(Money(money))} {(currentTotalMinutes is not { } current || total >= current ? "Çıkar" : "İndir")} ({total} dk)";
        }

        var minutes = $"{total} dk'ya";
        // An indefinite session always reads as an increase, and an equal total reads as a plain
        // apply.
        return currentTotalMinutes is not { } endMinutes ? "Süreyi " + minutes + " Çıkar"
            : total < endMinutes ? "Süreyi " + minutes + " İndir"
            : total == endMinutes ? "Uygula"
            : "Süreyi " + minutes + " Çıkar";
    }
}

/// <summary>
/// Who may weaken the time cap on an ACTIVE session. This helper only decides visibility.
/// close/edit_start imply the limit, so a manager granted either may weaken it.
/// </summary>
public static class TimeLimitPermission
{
    /// <summary>
    /// This is also the first entry of AnyOf, so renaming it changes both the check and the grant
    /// list.
    /// </summary>
    public const string Key = "session.time_limit";

    /// <summary>keys the caller's grant must intersect to weaken an active limit.</summary>
    public static readonly string[] AnyOf = [Key, "session.close", "session.edit_start"];
}

/*
 * Turns a license status into the text and flags of a pending-payment chip, formatted with Turkish
 * culture.
 */
using System.Globalization;

namespace RalteTor.Edge.Shared;

public static class PendingPaymentChip
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    private static readonly TimeSpan WarningWithin = TimeSpan.FromDays(3);

    public static PendingPaymentChipView Describe(LicenseStatusDto? status, DateTimeOffset now)
    {
        var pending = status?.PendingPayment;
        if (pending is null)
        {
            return PendingPaymentChipView.Hidden;
        }

        var amount = FormatMoney(pending.Amount);
        // If the effective end is in the future and less than three days away, a warning naming
        // the end day is shown instead of the plan text. An end that has already passed falls
        // through to the plain chip.
        if (status!.EffectiveEndsAt is { } endsAt && endsAt > now && endsAt - now < WarningWithin)
        {
            var day = endsAt.ToLocalTime().ToString("d MMMM", Turkish);
            return new($"Paketiniz {day} bitiyor · bekleyen ödeme {amount}", Warning: true, Visible: true);
        }
        // Blank plan names trim to empty and are left out of the text.
        var plan = pending.PlanName?.Trim();
        return new(
            string.IsNullOrEmpty(plan) ? $"Bekleyen ödeme: {amount}" : $"Bekleyen ödeme: {plan} · {amount}",
            Warning: false,
            Visible: true);
    }

    /// <summary>
    /// Uses two decimals with a comma separator and a lira sign, so 1234.5 gives "1234,50 ₺".
    /// </summary>
    public static string FormatMoney(decimal amount)
        => amount.ToString("0.00", Turkish) + " ₺";
}

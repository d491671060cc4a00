/*
 * Immutable row model for a WPF participant list: the constructor stores the participant's seed,
 * payment, elimination, rank and prize data, and every other property derives display text,
 * brushes or visibility from those stored values. Nothing is recalculated after construction
 * except on read, and each brush getter builds a new SolidColorBrush on every read. Removal and
 * the app badge depend only on the constructor's canRemove and customerId arguments.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>Katılımcı listesi satırı: sıra, ödeme ve ödül özeti.</summary>
public sealed class ParticipantVm
{
    public ParticipantVm(
        long id,
        int seed,
        string name,
        string phone,
        decimal paidFee,
        string paymentMethod,
        bool eliminated,
        int? finalRank,
        decimal? prizeAmount,
        bool canRemove,
        bool prizePaid = false,
        long? customerId = null)
    {
        Id = id;
        Seed = seed;
        Name = name;
        Phone = phone;
        PaidFee = paidFee;
        PaymentMethod = paymentMethod;
        Eliminated = eliminated;
        FinalRank = finalRank;
        PrizeAmount = prizeAmount;
        PrizePaid = prizePaid;
        _canRemove = canRemove;
        _customerId = customerId;
    }

    public long Id { get; }
    public int Seed { get; }
    public string Name { get; }
    public string Phone { get; }
    public decimal PaidFee { get; }
    public string PaymentMethod { get; }
    public bool Eliminated { get; }
    public int? FinalRank { get; }
    public decimal? PrizeAmount { get; }
    public bool PrizePaid { get; }
    bool _canRemove;
    long? _customerId;
    /// <summary>
    /// The badge appears only when a customer id was supplied; the default null hides it.
    /// </summary>
    public Visibility AppBadgeVisibility => _customerId.HasValue ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Formats with two decimals in the current culture, e.g. 150 becomes "150.00 ₺" under en-US.
    /// </summary>
    public string PaidFeeDisplay => PaidFee.ToString("N2", CultureInfo.CurrentCulture) + " ₺";

    /// <summary>
    /// Only the text before the first colon picks the label, so "cash:abc" shows "Nakit". Unknown
    /// prefixes fall back to the full raw string, and null becomes empty.
    /// </summary>
    public string PaymentMethodDisplay => (PaymentMethod ?? "").Split(':')[0] switch
    {
        "cash"   => "Nakit",
        "wallet" => "Bakiye",
        "free"   => "Ücretsiz",
        _        => PaymentMethod ?? ""
    };

    /// <summary>
    /// Ranks 1 to 3 take priority over elimination. Any other rank, or null, falls to the
    /// Eliminated flag, so an eliminated player ranked 4 reads "Elendi".
    /// </summary>
    public string StatusText => FinalRank switch
    {
        1 => "1. ŞAMPİYON 🥇",
        2 => "2. İKİNCİ 🥈",
        3 => "3. ÜÇÜNCÜ 🥉",
        _ => Eliminated ? "Elendi" : "Turnuvada (Aktif)"
    };

    /// <summary>
    /// The first FromArgb argument is alpha, so these backgrounds are translucent tints. StatusFg
    /// below uses the same cases with opaque colours.
    /// </summary>
    public Brush StatusBg => FinalRank switch
    {
        1 => new SolidColorBrush(Color.FromArgb(50, 245, 158, 11)),
        2 => new SolidColorBrush(Color.FromArgb(40, 148, 163, 184)),
        3 => new SolidColorBrush(Color.FromArgb(40, 180, 83, 9)),
        _ => Eliminated ? new SolidColorBrush(Color.FromArgb(30, 220, 38, 38)) : new SolidColorBrush(Color.FromArgb(35, 16, 185, 129))
    };

    public Brush StatusFg => FinalRank switch
    {
        1 => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
        2 => new SolidColorBrush(Color.FromRgb(203, 213, 225)),
        3 => new SolidColorBrush(Color.FromRgb(217, 119, 6)),
        _ => Eliminated ? new SolidColorBrush(Color.FromRgb(239, 68, 68)) : new SolidColorBrush(Color.FromRgb(16, 185, 129))
    };

    /// <summary>
    /// A null, zero or negative prize shows a dash instead of a formatted amount.
    /// </summary>
    public string PrizeAmountDisplay =>
        PrizeAmount.HasValue && PrizeAmount.Value > 0
            ? PrizeAmount.Value.ToString("N2", CultureInfo.CurrentCulture) + " ₺"
            : "—";

    public Visibility CanRemoveVisibility => _canRemove ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Shown only for a positive, unpaid prize. Once PrizePaid is true, this hides and
    /// PrizePaidBadgeVisibility shows instead.
    /// </summary>
    public Visibility CanPayPrizeVisibility =>
        PrizeAmount.HasValue && PrizeAmount.Value > 0 && !PrizePaid
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility PrizePaidBadgeVisibility =>
        PrizePaid ? Visibility.Visible : Visibility.Collapsed;
}

namespace RalteTor.Edge.Shared;

/// <summary>
/// Gelir odağına (tümü / oyun / sipariş) göre görünüm kuralları.
/// </summary>
public static class RevenueFocusRules
{
    /// <summary>Satır seçili odağa giriyor mu: oyun odağında oyun tutarı, sipariş odağında sipariş tutarı sıfırdan büyük olmalı.</summary>
    public static bool Includes(RevenueFocus focus, decimal usageTotal, decimal orderTotal) => focus switch
    {
        RevenueFocus.Game => usageTotal > 0m,
        RevenueFocus.Order => orderTotal > 0m,
        _ => true,
    };

    /// <summary>Odaklı gelir sayacının tutarı.</summary>
    public static decimal FocusedAmount(RevenueFocus focus, decimal usageTotal, decimal orderTotal, decimal net) => focus switch
    {
        RevenueFocus.Game => usageTotal,
        RevenueFocus.Order => orderTotal,
        _ => net,
    };

    /// <summary>Hızlı satışlar oyun odağı dışında gösterilir.</summary>
    public static bool ShowsQuickSales(RevenueFocus focus) => focus is not RevenueFocus.Game;

    /// <summary>Odak seçeneğinin etiketi.</summary>
    public static string Label(RevenueFocus focus) => focus switch
    {
        RevenueFocus.Game => "Yalnız oyun geliri",
        RevenueFocus.Order => "Yalnız sipariş",
        _ => "Tümü",
    };

    /// <summary>
    /// Oyun ücreti, aktarılan oyun ücreti, toplam oyun ücreti, sipariş ve indirim dökümü.
    /// Gizli durumda tüm tutarlar maskelenir.
    /// </summary>
    public static string SplitSummary(decimal ownGameTotal, decimal transferredGameTotal, decimal orderTotal, decimal discountTotal, bool hidden, Func<decimal, string> money) => hidden
        ? "Oyun ücreti: •••• ₺ · Aktarılan oyun ücreti: •••• ₺ · Toplam oyun ücreti: •••• ₺ · Sipariş toplamı: •••• ₺ · İndirim: •••• ₺"
        : $"Oyun ücreti: {money(ownGameTotal)} · Aktarılan oyun ücreti: {money(transferredGameTotal)} · Toplam oyun ücreti: {money(ownGameTotal + transferredGameTotal)} · Sipariş toplamı: {money(orderTotal)} · İndirim: {money(discountTotal)}";

    /// <summary>
    /// Özet kartının başlığı odakla adlandırılır.
    /// </summary>
    public static string SummaryLabel(RevenueFocus focus) => focus switch
    {
        RevenueFocus.Game => "Oyun geliri",
        RevenueFocus.Order => "Sipariş",
        _ => "Net Ciro",
    };
}

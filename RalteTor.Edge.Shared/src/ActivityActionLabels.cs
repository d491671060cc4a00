namespace RalteTor.Edge.Shared;

/// <summary>
/// Operator-facing Turkish label for an activity-feed action code.
///
/// Without this the feed renders raw codes like <c>session.started</c> and
/// <c>payment.paid</c>. An unknown code is shown as it is.
/// </summary>
public static class ActivityActionLabels
{
    /// <summary>
    /// Matching is exact and case-sensitive; any other code, including a new one, falls through
    /// unchanged, so the feed shows the raw code rather than failing.
    /// </summary>
    public static string For(string action) => action switch
    {
        "session.started"                       => "Masa açıldı",
        "session.closed"                        => "Hesap kapandı",
        "session.cancelled"                     => "Hesap iptali",
        "session.refunded"                      => "İade",
        "session.discount"                      => "İskonto",
        "session.tariff_changed"                => "Tarife değişti",
        "session.paused_time_included"          => "Duraklatılan süre eklendi",
        "order.item_removed"                    => "Ürün silindi",
        "order.removed"                         => "Adisyon silindi",
        "payment.paid"                          => "Ödeme",
        "customer.balance_added"                => "Bakiye yüklendi",
        "customer.balance_adjusted"             => "Bakiye düzeltildi",
        "customer.points_adjusted"              => "Puan düzeltildi",
        _ => action,
    };
}

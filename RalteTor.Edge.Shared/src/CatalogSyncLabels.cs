namespace RalteTor.Edge.Shared;

/// <summary>
/// Ürün / grup ekranındaki senkron durumlarının Türkçe karşılıkları. Kısa etiket Tarife
/// ekranındakiyle (<c>TariffSyncLabels</c>) aynı; açıklama bu ekrana ait.
/// </summary>
public static class CatalogSyncLabels
{
    /// <summary>
    /// The short label is delegated to TariffSyncLabels so this screen and the tariff screen always
    /// show the same wording.
    /// </summary>
    public static string Describe(string syncState)
        => TariffSyncLabels.Describe(syncState);

    /// <summary>
    /// Any state other than the four named ones, including an empty or unknown value, is described
    /// as matching the cloud.
    /// </summary>
    public static string Explain(string syncState)
        => syncState switch
        {
            "conflict" => "Bu kayıt için cihaz ile cloud arasında fark var.",
            "failed" => "Bu kaydın son değişikliği cloud'a gönderilemedi.",
            "syncing" => "Bu kaydın değişiklikleri şu anda cloud'a gönderiliyor.",
            "pending" => "Bu kaydın değişiklikleri cloud'a gönderilmeyi bekliyor.",
            _ => "Bu kayıt cloud ile aynı.",
        };
}

namespace RalteTor.Edge.Shared;

/// <summary>
/// Web hesabının uzaktan kapanışının sonucu bilinmediğinde kasiyere gösterilen metinler:
/// buluta ulaşılamadı ya da bulut hata verdi; hesabın bulutta kapanıp kapanmadığı
/// bu istasyondan bilinmiyor.
/// </summary>
public static class RemoteCloseCashierText
{
    /// <summary>
    /// HTTP durumu yok (null ya da 0) ya da 504: buluta ulaşılamadı.
    /// </summary>
    public const string CloudUnreachableDetail = "Kasadan buluta ulaşılamadı (internet kesik ya da bulut yanıt vermiyor).";

    /// <summary>
    /// Diğer HTTP durumları: bulut isteği aldı, hata ona aitti.
    /// </summary>
    public const string CloudServerErrorDetail = "Bulut geçici bir hata verdi.";

    /// <summary>
    /// The title and instruction are shared by every uncertain-close message, so changing them
    /// changes both the warning and the dialog text.
    /// </summary>
    public const string UncertainCloseTitle = "Hesabın kapanış durumu doğrulanamadı";

    public const string UncertainCloseInstruction = "Tahsilattan önce panelden kontrol edin. Panelde hesap kapanmışsa kasada para almayın; hâlâ açıksa masaları yenileyip yeniden kapatın.";

    /// <summary>Belirsiz kapanışın ayrıntısı: ulaşılamama mı, bulut hatası mı.</summary>
    public static string UncertainCloseDetail(int? localHttpStatus)
    {
        // Only null, 0 and 504 count as unreachable; any other status, including 502 or 503, is
        // reported as a cloud error.
        return IsUnreachable(localHttpStatus)
            ? CloudUnreachableDetail
            : CloudServerErrorDetail;
    }

    public static string UncertainCloseWarning(string tableName)
    {
        // The status is not used here, so this warning reads the same whether the cloud was
        // unreachable or returned an error.
        return $"{tableName}: web hesabının bulutta kapanıp kapanmadığı bilinmiyor. {UncertainCloseInstruction}";
    }

    /// <summary>
    /// Akış satırı: ulaşılamama ve bulut hatası ayrı metinle bildirilir.
    /// </summary>
    public static string UncertainCloseFeedLine(string tableName, int? localHttpStatus)
    {
        // The same unreachable rule as UncertainCloseDetail keeps the feed line and the detail
        // text in agreement for one status.
        return IsUnreachable(localHttpStatus)
            ? $"{tableName}: web hesabı kapanışı BELİRSİZ — buluta ulaşılamadı. İnternet bağlantısını kontrol edin; tahsil etmeden önce masaları yenileyin, hesap hâlâ açıksa yeniden kapatın."
            : $"{tableName}: web hesabı kapanışı BELİRSİZ — bulutta sorun çıktı. Tahsil etmeden önce masaları yenileyin; hesap hâlâ açıksa yeniden kapatın.";
    }

    /// <summary>
    /// HTTP durumu yoksa (null ya da 0) ya da 504 ise buluta ulaşılamamış sayılır.
    /// </summary>
    private static bool IsUnreachable(int? localHttpStatus) =>
        localHttpStatus is null or 0 or 504;
}

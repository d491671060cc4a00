/*
 * Holds the ordered steps of the in-app guided tour. Each step has a key, the name of the UI
 * element it points at, a title and a body text, and may have an alternative body for an empty
 * floor. Consumers get the steps through GuidedTourCatalog.Steps in list order.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Rehberli turun bir adımı: hedef öğe adı, başlık ve metin; salon boşken ayrı metin.
/// </summary>
public sealed record GuidedTourStep(string Key, string TargetName, string Title,
    string Body, string? EmptyFloorBody = null);

/// <summary>
/// The catalog is a fixed static list. Adding, removing or reordering entries directly changes the
/// tour sequence, and every TargetName must match an element the tour host can find by that name.
/// </summary>
public static class GuidedTourCatalog
{
    /// <summary>
    /// Twelve steps with unique keys. Only the first step, "salon", sets EmptyFloorBody; every
    /// other step leaves it null, so it only ever has its body text.
    /// </summary>
    public static IReadOnlyList<GuidedTourStep> Steps { get; } =
    [
        new("salon", "TablesGridScroll", "Salonun burası",
            "Tüm masaların burada. Bir masaya tıkla, sağ tarafta o masanın süresi, ücreti ve "
            + "adisyonu açılır.",
            EmptyFloorBody: "Henüz masan yok. Görünüm düğmesinden Masa Ekle'ye basarak masalarını ekleyebilirsin."),
        new("vardiya", "GroupKasa", "Güne kasayı açarak başla",
            "Kasa menüsünden Vardiya Aç ile güne başla. Gün sonunda yine buradan Gün Sonu ile "
            + "kapat; kasa farkı kendiliğinden hesaplanır."),
        new("masa-ac", "BtnPrimary", "Masayı aç",
            "Müşteri oturunca masayı seç ve buradan aç. Süre ve ücret kendiliğinden işlemeye "
            + "başlar."),
        new("sureli", "BtnQuickTimed", "Süreli açılış",
            "Müşteri belli bir süre oynayacaksa (ör. 1 saat) masayı buradan süreli başlat. "
            + "Süre dolunca kasa seni uyarır; dolu masada süre ekler."),
        new("siparis", "BtnQuickBarOrder", "Sipariş ekle",
            "Çay, tost gibi ürünleri seçili masaya buradan eklersin. Hepsi masanın adisyonuna "
            + "yazılır."),
        new("hesap", "DetailPanel", "Adisyon ve hesap",
            "Masanın süre ücreti ve siparişleri burada toplanır. Müşteri kalkınca Hesap Al ile "
            + "ödemeyi alırsın; nakit, kart veya karışık olabilir."),
        new("dondur", "BtnQuickPause", "Dondur",
            "Müşteri ara verirse masayı dondur; dondurulan sürede ücret işlemez."),
        new("elektrik", "BtnOutage", "Elektrik kesilirse",
            "Tek tuşla bütün açık masaları durdurur. Elektrik gelince yine buradan devam "
            + "ettirirsin."),
        new("katalog", "GroupKatalog", "Ürünler ve fiyatlar",
            "Ürünleri, stokları ve saatlik tarifeleri buradan ayarlarsın."),
        new("raporlar", "GroupRaporlar", "Raporlar",
            "Günün cirosu, vardiya özeti ve detaylı raporlar burada."),
        new("ayarlar", "GroupAyarlar", "Ayarlar ve personel",
            "Her çalışana ayrı PIN ver ve neleri yapabileceğini buradan belirle. "
            + "Böylece kimin ne yaptığı kayda geçer."),
        new("yardim", "TourBtn", "Turu tekrar izle",
            "Bu turu istediğin zaman bu soru işareti düğmesinden yeniden başlatabilirsin. İyi çalışmalar!"),
    ];
}

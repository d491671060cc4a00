namespace RalteTor.Edge.Shared;

/// <summary>
/// Özelleştirilebilir izinlerin tam listesi — izin kimliği, Türkçe açıklama ve kategori.
/// Ekranlara bağımlı olmayan saf değer listesi.
/// </summary>
public static class PermissionCatalog
{
    /// <summary>İzin adlarının tek kaynağı: (kimlik, açıklama, kategori) üçlüleri.</summary>
    public static readonly IReadOnlyList<(string Id, string Description, string Category)> Items =
    [
        ("session.operate", "Masa aç-kapat, sipariş ekle-çıkar", "Kasa"),
        ("session.close", "Masa kapatma / tahsilat", "Kasa"),
        ("session.discount", "İskonto uygulama", "Kasa"),
        ("session.free", "Ücretsiz kapatma (ikram)", "Kasa"),
        ("session.message_customer", "Müşteriye mesaj (tek masa / tüm masalar)", "Kasa"),
        ("session.cancel", "Hesap iptali", "Geri alma"),
        ("session.refund", "Hesap iadesi", "Geri alma"),
        ("session.reopen", "Kapatılan hesabı geri alma", "Geri alma"),
        ("order.remove", "Adisyondan kalem silme", "Geri alma"),
        ("session.transfer", "Masa transferi / tarife değiştirme", "Oturum"),
        ("session.edit_start", "Başlangıç saatini düzenleme", "Oturum"),
        ("session.edit_start_unlimited", "Toleransı aşan saat düzeltmesinde PIN sorulmasın", "Oturum"),
        ("session.time_limit", "Süre sınırı (toplam süre/tutar) düzenleme", "Oturum"),
        ("session.open_blocked", "Rezerve/bakımdaki masayı açma", "Oturum"),
        ("cash.manage", "Vardiya açma/kapama, kasa giriş-çıkış", "Para"),
        ("wallet.adjust", "Müşteri bakiyesi düzeltme", "Para"),
        ("kitchen.view", "Mutfak ekranı", "Ekranlar"),
        ("bar.view", "Bar ekranı", "Ekranlar"),
        ("printer.view", "Yazıcı takibi", "Ekranlar"),
        ("product.manage", "Ürün yönetimi", "Yönetim"),
        ("catalog.manage", "Kasadan ürün/grup yönetimi", "Yönetim"),
        ("stock.manage", "Stok yönetimi", "Yönetim"),
        ("device.manage", "Cihaz yönetimi", "Yönetim"),
        ("rental.manage", "Cihaz kiralama", "Yönetim"),
        ("panel.manage", "Web yönetim panelini açma", "Yönetim"),
        ("settings.manage", "Kasadan işletme ayarları", "Yönetim"),
        ("tariff.create", "Tarife oluşturma", "Yönetim"),
        ("tariff.update", "Tarife düzenleme", "Yönetim"),
        ("tariff.activate", "Tarifeyi aktif/pasif yapma", "Yönetim"),
        ("tariff.archive", "Tarifeyi arşivleme", "Yönetim"),
        ("tariff.schedule.update", "Saatlik zam planını düzenleme", "Yönetim"),
        ("tariff.conflict.resolve", "Tarife çakışmasını çözme", "Yönetim"),
        ("staff.manage", "Kasadan personel yönetimi (ad/PIN/pasif)", "Yönetim"),
        ("reports.view", "Raporlar", "Raporlar"),
        ("reports.cash", "Kasa / vardiya raporu", "Raporlar"),
        ("reports.staff", "Personel raporu", "Raporlar"),
        ("reports.expenses", "Gider raporu", "Raporlar"),
        ("reports.suspicious", "Şüpheli işlemler raporu", "Raporlar"),
        ("console.view", "Konsol listesi ve güç durumu", "Konsollar"),
        ("console.manage", "Konsol taraması ve ayarları", "Konsollar"),
        ("console.command", "Konsola komut gönderme (uyandırma)", "Konsollar"),
        ("console.psn", "PSN profil havuzu (dağıt/kilitle/bırak)", "Konsollar")
    ];
}

/*
 * Decides whether a top-menu view may open for the signed-in station. Allows looks the header up
 * in Rules by exact ordinal match. A header with no entry opens only for an administrator. An
 * entry that names a module opens only while that module is switched on and the entry's own check
 * passes. Entries are built by Open, Needs and NeedsAny, which pair the permission label shown to
 * staff with the check that enforces it.
 */
namespace RalteTor.Edge.Shared;

public static class TopMenuAccess
{
    /// <summary>
    /// Label shown for entries that any signed-in staff member may open.
    /// </summary>
    private const string EveryStaff = "Giriş yapan her personel";

    /// <summary>
    /// The check always passes, so only the optional module switch can close the view; with no
    /// module, as for "Kol &amp; Donanım Takibi", everyone gets in.
    /// </summary>
    private static TopMenuRule Open(TillModule? module = null)
        => new(EveryStaff, _ => true, module);

    /// <summary>
    /// The label is the permission key itself, so staff see the exact key they lack.
    /// </summary>
    private static TopMenuRule Needs(string permission, TillModule? module = null)
        => new(permission, p => p.Can(permission), module);

    /// <summary>
    /// Passes when the station holds at least one listed key; keys "a" and "b" give the label "a
    /// veya b". An empty list fails for every station, because Any over nothing is false.
    /// </summary>
    private static TopMenuRule NeedsAny(IReadOnlyList<string> permissions, TillModule? module = null)
        => new(string.Join(" veya ", permissions), station => permissions.Any(station.Can), module);

    /// <summary>
    /// The module is checked before the rule, so "Oyun Takas" with GameExchange off is refused even
    /// to holders of device.manage. Unlisted headers ignore module switches and depend only on
    /// IsAdmin.
    /// </summary>
    public static bool Allows(string header, StationPermissions permissions, ModuleSwitches modules)
    {
        // A view with no line is the administrator's own.
        if (!Rules.TryGetValue(header, out TopMenuRule rule)) return permissions.IsAdmin;

        // An inactive module closes every view it opens.
        return (rule.Module is not { } module || modules.IsOn(module)) && rule.Allows(permissions);
    }

    // Venue-wide totals, readable only without a section restriction.
    private static readonly TopMenuRule VenueWideReports = new(
        "reports.view (bölüm kısıtı olmadan)",
        permissions => permissions.CanSeeVenueWideReports());

    // The tariff view opens with any of these.
    private static readonly string[] TariffWritePermissions =
    [
        "tariff.create",
        "tariff.update",
        "tariff.activate",
        "tariff.archive",
        "tariff.schedule.update",
        "tariff.conflict.resolve",
    ];

    // Every entry the shell offers.
    public static IReadOnlyDictionary<string, TopMenuRule> Rules { get; } = new Dictionary<string, TopMenuRule>(StringComparer.Ordinal)
    {
        ["Vardiya / Kasa"] = Open(TillModule.Shifts),
        ["Günlük Kasa Hesaplayıcı"] = VenueWideReports,
        ["Alacaklar"] = VenueWideReports,
        ["İşlem Kayıtları"] = Needs("reports.suspicious"),
        ["Müşteriler"] = Open(TillModule.Customers),
        ["Rezervasyon"] = Open(TillModule.Reservations),
        ["Cihaz Kiralama"] = NeedsAny(RentalPermissions.AnyOf, TillModule.DeviceRental),
        ["Kol & Donanım Takibi"] = Open(),
        ["Oyun Takas"] = Needs("device.manage", TillModule.GameExchange),
        ["Teknik Servis"] = Needs("device.manage", TillModule.DeviceService),
        ["E-Spor Turnuvaları"] = Needs("session.close"),
        ["Konsollar"] = Needs("console.view"),
        ["PC İstasyonları"] = Needs("device.manage", TillModule.PcStations),
        ["PSN Kardeşlik & Lisanslar"] = Needs("console.psn"),
        ["Stok"] = Needs("stock.manage"),
        ["Masalar"] = Needs("catalog.manage"),
        ["QR Kod"] = Open(),
        ["Ürünler"] = Needs("catalog.manage"),
        ["Tarifeler"] = NeedsAny(TariffWritePermissions),
        ["Kampanyalar"] = Needs("catalog.manage", TillModule.Promotions),
        ["Duyuru Gönder"] = Needs("catalog.manage"),
        ["Mesaj Şablonları"] = Needs("catalog.manage"),
        ["İndirimler"] = Needs("reports.view"),
        ["Sadakat"] = Open(TillModule.Customers),
        ["Günün Özeti"] = VenueWideReports,
        ["Raporlar (detaylı)"] = Needs("reports.view"),
        ["Sadakat / İndirim Raporu"] = VenueWideReports,
        ["Yapay Zekâ Asistanı"] = VenueWideReports,
        ["Ayarlar"] = Open(),
        ["Personel (Web)"] = Needs("panel.manage"),
        ["Yönetim Paneli (Web)"] = Needs("panel.manage"),
        ["Paket ve Özellikler"] = new("Yalnız yönetici (admin)", permissions => permissions.IsAdmin),
        ["Sistem Durumu"] = Open(),
        ["Kapatılan Bölümlerde Açık Kayıtlar"] = new(
            "Yalnız yönetici (admin); yalnız kayıt tutan bir bölüm kapalıyken",
            permissions => permissions.IsAdmin),
        ["Yenile (F5)"] = Open(),
        ["Bulut Yapılandırmasını Çek (Ctrl+F5)"] = Open(),
        ["Destek ve Geri Bildirim"] = Open(),
    };
}

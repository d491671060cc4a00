using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// /whatsnew UiPath → side-nav BAŞLIĞI eşlemesi. Öneri yalnız açıklanan ekranı
/// gösterir; eşleşmeyen yol için öneri verilmez.
/// </summary>
public static class WhatsNewUiPaths
{
    // Salon her zaman önerilebilir; Mutfak yalnız görünür olduğunda önerilir.
    public const string FloorTarget = "Salon";
    /// <summary>
    /// Mutfak is the only target gated on kitchenVisible rather than the isAllowed callback;
    /// renaming either title changes which branch of the resolver applies.
    /// </summary>
    public const string KitchenTarget = "Mutfak";

    /// <summary>Aktivite filtre listesi için — tüm hedefler tek, değişmez yerde.</summary>
    public static IReadOnlyCollection<string> AllTargets => Targets.Values.Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Adayı izinli öneri hedefine çevirir:
    /// - uiPath eşleşmiyor → öneri yok (null).
    /// - Salon her zaman döner.
    /// - Mutfak yalnız <paramref name="kitchenVisible"/> iken döner.
    /// - Diğer hedefler <paramref name="isAllowed"/> onaylarsa döner.
    /// </summary>
    public static string? ResolveAllowedTarget(string? uiPath, Func<string, bool> isAllowed, bool kitchenVisible)
    {
        // Salon and Mutfak bypass isAllowed, so a permission callback that rejects them has no
        // effect on them.
        var target = WhatsNewUiPaths.ResolveTarget(uiPath);
        return target switch
        {
            null => null,
            FloorTarget => FloorTarget,
            KitchenTarget => kitchenVisible ? KitchenTarget : null,
            _ => isAllowed(target!) ? target : null
        };
    }

    /// <summary>uiPath'i side-nav başlığına çevirir; eşleşmiyorsa null.</summary>
    public static string? ResolveTarget(string? uiPath)
    {
        // Null, empty and whitespace-only paths give no suggestion instead of reaching the lookup.
        if (string.IsNullOrWhiteSpace(uiPath))
        {
            return null;
        }

        // Normalising lets "Reports-Detailed " match the key "reports_detailed"; table keys must
        // therefore be lowercase and use underscores, or they can never match.
        var key = uiPath.Trim().ToLowerInvariant().Replace('-', '_');
        return WhatsNewUiPaths.Targets.TryGetValue(key, out var title) ? title : null;
    }

    // Her (yol, başlık) çifti TAM BİR kez yazılır; aynı yol iki kez verilirse
    // tablo kurulurken hata oluşur.
    private static readonly IReadOnlyDictionary<string, string> Targets = BuildTargets(
        ("Salon", new[] { "masalar", "tables", "floor" }),
        ("Mutfak", new[] { "kitchen", "mutfak" }),
        ("Cihaz Kiralama", new[] { "devices", "cihazlar" }),
        ("Rezervasyon", new[] { "reservations", "rezervasyon" }),
        ("Stok", new[] { "stock", "stok" }),
        ("Günün Özeti", new[] { "reports", "raporlar", "gunun_ozeti" }),
        ("Raporlar (detaylı)", new[] { "reports_detailed", "reports_detail" }),
        ("Sadakat / İndirim Raporu", new[] { "discount_report" }),
        ("Yapay Zekâ Asistanı", new[] { "ai_assistant", "asistan" }),
        ("Ayarlar", new[] { "settings", "ayarlar" }),
        ("Sistem Durumu", new[] { "status", "sistem_durumu" }),
        ("Vardiya / Kasa", new[] { "shift", "vardiya", "kasa" }),
        ("Günlük Kasa Hesaplayıcı", new[] { "calculator", "kasa_hesaplayici" }),
        ("Alacaklar", new[] { "receivables", "alacaklar" }),
        ("İşlem Kayıtları", new[] { "activity_logs", "islem_kayitlari", "logs" }),
        ("Müşteriler", new[] { "customers", "musteriler" }),
        ("Kol & Donanım Takibi", new[] { "gamepads", "kol_takibi" }),
        ("Oyun Takas", new[] { "game_exchange", "oyun_takas" }),
        ("Teknik Servis", new[] { "device_service", "teknik_servis" }),
        ("E-Spor Turnuvaları", new[] { "tournaments", "turnuva", "turnuvalar" }),
        ("Konsollar", new[] { "consoles", "konsollar" }),
        ("PC İstasyonları", new[] { "pc_stations", "pc_istasyonlari" }),
        ("PSN Kardeşlik & Lisanslar", new[] { "psn_accounts", "psn" }),
        ("Masalar", new[] { "table_catalog", "masa_tanimlari" }),
        ("Ürünler", new[] { "products", "urunler" }),
        ("Tarifeler", new[] { "tariffs", "tarifeler" }),
        ("Kampanyalar", new[] { "promotions", "kampanyalar" }),
        ("Duyuru Gönder", new[] { "app_broadcast", "duyuru" }),
        ("Mesaj Şablonları", new[] { "message_templates", "mesaj_sablonlari" }),
        ("İndirimler", new[] { "discount_catalog", "indirimler" }),
        ("Sadakat", new[] { "loyalty", "sadakat" }),
        ("Personel (Web)", new[] { "staff", "personel" }),
        ("Yönetim Paneli (Web)", new[] { "panel", "yonetim" }),
        ("Paket ve Özellikler", new[] { "license", "paket" }),
        ("Destek ve Geri Bildirim", new[] { "support", "destek" }));

    /// <summary>
    /// Satırları yol → başlık tablosuna açar. Bir yol iki kez verilirse
    /// <c>Add</c> hata fırlatır; böylece sessiz yönlendirme kayması oluşmaz.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildTargets(
        params (string Title, string[] Paths)[] rows)
    {
        // Ordinal comparison is fine here because keys are already lowercased before lookup.
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (title, paths) in rows)
        {
            foreach (var path in paths)
            {
                // Add throws on a repeated path, so a duplicate fails the type initializer and
                // every member of this class becomes unusable at first touch.
                targets.Add(path, title);
            }
        }

        // Several paths may share one title, which is why AllTargets applies Distinct.
        return targets;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Tek ayar: grid kolon sayısı + miktar gizleme. Küçük JSON, fail-safe.</summary>
public static class UiPreferences
{
    static readonly string DefaultSettingsPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalteTor Edge", "ui-floor.json");

    static string _settingsPath = DefaultSettingsPath;

    static string SettingsPath => _settingsPath;

    sealed record FloorSettings(int Columns, bool AmountsHidden, string Sort,
        bool TariffPlanHintSeen = false, string? PendingUpdateVersion = null,
        string TimelineFilter = "all", string FeedFilter = "all",
        IReadOnlyList<DateTimeOffset>? MandatoryUpdateDeferrals = null,
        bool? PricesHidden = null, bool? DurationsHidden = null, string? FeedPrivacyMode = null,
        bool NamesMasked = false,
        string? UpdateBannerDismissedVersion = null, DateTimeOffset? UpdateBannerDismissedUntil = null,
        bool FloorAutoFit = true, bool FloorClassicView = false,
        bool GuidedTourSeen = false, bool ShiftRequiredNoticeSeen = false,
        /// <summary>Görülmüş yenilik sürümleri.</summary>
        IReadOnlyList<string>? WhatsNewSeenVersions = null,
        /// <summary>Açılışta otomatik göster kutucuğu.</summary>
        bool WhatsNewAutoShowEnabled = true,
        /// <summary>Backend manifestinde görülmüş update sürümleri.</summary>
        IReadOnlyList<string>? WhatsNewManifestSeenVersions = null,
        /// <summary>Satış vitrini sütun seçimi.</summary>
        string? SalesGridColumns = null,
        /// <summary>Icon rengi ayarı.</summary>
        string? TableIconColorMode = null,
        string? TableIconOpenColor = null,
        string? TableIconClosedColor = null,
        string? TableIconFixedColor = null,
        /// <summary>Masa/ürün 3 nokta menüsünün konumu. null → varsayılan.</summary>
        string? ActionMenuPosition = null,
        /// <summary>Tek seferlik taşınma bildirimi: "pending" → gösterilecek,
        /// "done" → görüldü.</summary>
        string? ActionMenuNotice = null,
        /// <summary>Seçilen konumun uygulanamayıp varsayılana düştüğünü gösteren
        /// teşhis bayrağı.</summary>
        bool ActionMenuFellBack = false,
        /// <summary>Ürün kart adı punto modu.</summary>
        string? ProductNameSize = null,
        /// <summary>Çekmeceli eylem listesinin sırası: işlem tipi id'lerinin virgülle
        /// ayrılmış hâli (null → varsayılan sıra).</summary>
        string? ActionMenuOrder = null,
        /// <summary>Çekmeceli eylem listesinden gizlenen işlem tipi
        /// id'leri, virgülle ayrılmış (null → hiçbiri gizli değil).</summary>
        string? ActionMenuHidden = null,
        /// <summary>Seçilen tema (EdgeThemes id'si); null → varsayılan tema.</summary>
        string? ThemeId = null);

    /// <summary>
    /// These defaults apply when no file exists or it cannot be read. Six columns, sorting by name,
    /// and state-based icon colours.
    /// </summary>
    static FloorSettings Defaults() => new(6, false, "name",
        PricesHidden: false, DurationsHidden: false,
        FeedPrivacyMode: ViewPrivacy.GetKey(default(FeedPrivacyMode)),
        TableIconColorMode: "state", TableIconOpenColor: "emerald",
        TableIconClosedColor: "slate", TableIconFixedColor: "indigo");

    /// <summary>Masa/ürün işlem düğmesinin konumu.</summary>
    public static ActionMenuPosition ActionMenuPosition
    {
        get => ActionMenuLayout.Parse(Load().ActionMenuPosition);
        // Saving a position also marks the one-time move notice as done, so it is not shown after
        // the user has already chosen.
        set => Store(Load() with
        {
            ActionMenuPosition = ActionMenuLayout.GetKey(value),
            // Kullanıcı seçim yaptı → tek seferlik bildirim artık görülmüş sayılır.
            ActionMenuNotice = "done",
        });
    }

    /// <summary>Kayıtlı bir konum yoksa true.</summary>
    public static bool ActionMenuPositionIsDefault => string.IsNullOrWhiteSpace(Load().ActionMenuPosition);

    /// <summary>Bekleyen taşınma bildirimi durumu. Yazarken yalnız "pending" aynen
    /// saklanır, diğer her değer "done" olur.</summary>
    public static string ActionMenuNoticeState
    {
        get
        {
            var s = Load();
            // The notice state is worked out on each read, not taken as stored, because a null
            // stored value depends on whether a file existed at load and on the saved position.
            return ActionMenuNotice.Resolve(_fileExistedAtLoad, s.ActionMenuPosition, s.ActionMenuNotice);
        }
        // Any value other than "pending", null included, is stored as "done", so the field never
        // holds an unknown state.
        set => Store(Load() with { ActionMenuNotice = value == "pending" ? value : "done" });
    }

    /// <summary>Seçilen konumun varsayılana düştüğünü gösteren teşhis bayrağı.
    /// Değer değişmedikçe yazılmaz.</summary>
    public static bool ActionMenuFellBack
    {
        get => Load().ActionMenuFellBack;
        set
        {
            // Skips the write when nothing changed, so setting the flag repeatedly does not
            // rewrite the file.
            if (Load().ActionMenuFellBack == value) return;
            Store(Load() with { ActionMenuFellBack = value });
        }
    }

    /// <summary>Bekleyen güncelleme sürümü. Null/whitespace → null olarak saklanır
    /// (bekleyen güncelleme yok).</summary>
    public static string? PendingUpdateVersion
    {
        get => Load().PendingUpdateVersion;
        // Blank strings are stored as null, so "no pending update" has a single form on disk.
        set => Store(Load() with { PendingUpdateVersion = string.IsNullOrWhiteSpace(value) ? null : value });
    }

    public static IReadOnlyList<DateTimeOffset> MandatoryUpdateDeferrals
    {
        get => Load().MandatoryUpdateDeferrals ?? Array.Empty<DateTimeOffset>();
        // Deferrals are pruned against the current time before saving, so the stored list holds
        // only what UpdateWindowPolicy keeps.
        set => Store(Load() with { MandatoryUpdateDeferrals = UpdateWindowPolicy.PruneDeferrals(value, DateTimeOffset.Now) });
    }

    public static (string? Version, DateTimeOffset? Until) UpdateBannerDismissal
    {
        get { var s = Load(); return (s.UpdateBannerDismissedVersion, s.UpdateBannerDismissedUntil); }
        set => Store(Load() with { UpdateBannerDismissedVersion = value.Version, UpdateBannerDismissedUntil = value.Until });
    }

    public static string TimelineFilter
    {
        get => Load().TimelineFilter ?? "all";
        // A blank filter falls back to "all", the same default used when loading.
        set => Store(Load() with { TimelineFilter = string.IsNullOrWhiteSpace(value) ? "all" : value });
    }

    public static string FeedFilter
    {
        get => Load().FeedFilter ?? "all";
        set => Store(Load() with { FeedFilter = string.IsNullOrWhiteSpace(value) ? "all" : value });
    }

    /// <summary>Plan formu dış link ipucu bir kez gösterildi mi.</summary>
    public static bool TariffPlanHintSeen
    {
        get => Load().TariffPlanHintSeen;
        set => Store(Load() with { TariffPlanHintSeen = value });
    }

    /// <summary>Ürün turu bir kez gösterildi mi.</summary>
    public static bool GuidedTourSeen
    {
        get => Load().GuidedTourSeen;
        set => Store(Load() with { GuidedTourSeen = value });
    }

    /// <summary>Vardiya zorunluluğu bilgi notu bir kez gösterildi mi.</summary>
    public static bool ShiftRequiredNoticeSeen
    {
        get => Load().ShiftRequiredNoticeSeen;
        set => Store(Load() with { ShiftRequiredNoticeSeen = value });
    }

    // ------------------------------------------------------------------
    // WhatsNewSeenVersions: bu istasyonda görülmüş yenilik sürümleri.
    // Normalize edilmiş sürüm tutulur.
    //
    // WhatsNewManifestSeenVersions: backend release manifestindeki bir
    // sürümü bu istasyonda gösterdiğimizi tutar — AYNI sürümü tekrar tekrar
    // göstermemek için.
    // ------------------------------------------------------------------

    /// <summary>Yenilikler açılışta otomatik gösterilsin mi.</summary>
    public static bool WhatsNewAutoShowEnabled
    {
        get => Load().WhatsNewAutoShowEnabled;
        set => Store(Load() with { WhatsNewAutoShowEnabled = value });
    }

    public static IReadOnlyList<string> WhatsNewSeenVersions
    {
        get => Load().WhatsNewSeenVersions ?? Array.Empty<string>();
        set => Store(Load() with { WhatsNewSeenVersions = value });
    }

    public static IReadOnlyList<string> WhatsNewManifestSeenVersions
    {
        get => Load().WhatsNewManifestSeenVersions ?? Array.Empty<string>();
        set => Store(Load() with { WhatsNewManifestSeenVersions = value });
    }

    public static bool IsWhatsNewManifestSeen(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return false;
        return WhatsNewManifestSeenVersions.Any(v => UpdateVersionMatch.Same(v, version));
    }

    public static void MarkWhatsNewManifestSeen(string version)
    {
        if (string.IsNullOrWhiteSpace(version) || IsWhatsNewManifestSeen(version)) return;
        // Stores the normalized form, so later matches compare the same text whatever prefix or
        // spacing the caller passed.
        var next = WhatsNewManifestSeenVersions.Concat(new[] { UpdateVersionMatch.Normalize(version) }).ToArray();
        WhatsNewManifestSeenVersions = next;
    }

    public static bool IsWhatsNewSeen(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return false;
        // Normalized before comparing, matching how MarkWhatsNewSeen stores entries.
        var clean = UpdateVersionMatch.Normalize(version);
        return WhatsNewSeenVersions.Any(v => UpdateVersionMatch.Same(v, clean));
    }

    public static void MarkWhatsNewSeen(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        var clean = UpdateVersionMatch.Normalize(version);
        var current = WhatsNewSeenVersions.ToList();
        // Duplicate versions are skipped, so showing the same release twice does not grow the
        // list.
        if (current.Any(v => UpdateVersionMatch.Same(v, clean))) return;
        current.Add(clean);
        WhatsNewSeenVersions = current;
    }

    public static int FloorColumns
    {
        get => WebTableMetrics.NormalizeColumns(Load().Columns);
        // Normalized on both read and write, so a column count edited by hand in the file is still
        // clamped when read.
        set => Store(Load() with { Columns = WebTableMetrics.NormalizeColumns(value) });
    }

    public static bool FloorAutoFit
    {
        get => Load().FloorAutoFit;
        set => Store(Load() with { FloorAutoFit = value });
    }

    /// <summary>Satış vitrini sütun seçimi.</summary>
    public static SalesGridColumns SalesGridColumns
    {
        get => SalesGridLayout.Parse(Load().SalesGridColumns);
        set => Store(Load() with { SalesGridColumns = SalesGridLayout.GetKey(value) });
    }

    /// <summary>Ürün kart adı punto modu.</summary>
    public static ProductNameSize ProductNameSize
    {
        get => ProductNameFit.Parse(Load().ProductNameSize);
        set => Store(Load() with { ProductNameSize = ProductNameFit.GetKey(value) });
    }

    /// <summary>Çekmeceli eylem listesinin sırası —
    /// işlem tipi id'lerinin virgülle ayrılmış hâli. Boş değer null olarak
    /// okunur ve saklanır.</summary>
    public static string? ActionMenuOrder
    {
        get { var v = Load().ActionMenuOrder; return string.IsNullOrWhiteSpace(v) ? null : v; }
        // Whitespace-only lists are stored as null, meaning the default order; other values are
        // trimmed.
        set => Store(Load() with { ActionMenuOrder = string.IsNullOrWhiteSpace(value) ? null : value!.Trim() });
    }

    /// <summary>Seçilen tema id'si (ThemeService); boş değer null olarak saklanır.</summary>
    public static string? ThemeId
    {
        get => Load().ThemeId;
        set => Store(Load() with { ThemeId = string.IsNullOrWhiteSpace(value) ? null : value!.Trim() });
    }

    /// <summary>Çekmeceli eylem listesinden gizlenen işlem tipi id'leri.
    /// Boş değer null olarak okunur ve saklanır.</summary>
    public static string? ActionMenuHidden
    {
        get { var v = Load().ActionMenuHidden; return string.IsNullOrWhiteSpace(v) ? null : v; }
        // Same rule as the order: blank becomes null, meaning nothing is hidden.
        set => Store(Load() with { ActionMenuHidden = string.IsNullOrWhiteSpace(value) ? null : value!.Trim() });
    }

    public static bool FloorClassicView
    {
        get => Load().FloorClassicView;
        set => Store(Load() with { FloorClassicView = value });
    }

    /// <summary>Eski tek anahtar — artık iki alanın
    /// ortak okuma/yazma kolaylığı; eski ayar dosyaları PricesHidden/
    /// DurationsHidden yoksa Get tarafında bunu referans alarak geçiş yapar.</summary>
    public static bool AmountsHidden
    {
        get => PricesHidden && DurationsHidden;
        // Writes all three fields together, so an older reader of AmountsHidden and a newer reader
        // of the split flags agree.
        set => Store(Load() with { AmountsHidden = value, PricesHidden = value, DurationsHidden = value });
    }

    /// <summary>Fiyatlar kart üzerinde gizli.
    /// Ayrı alan yoksa eski tek alandan okunur (geriye dönük).</summary>
    public static bool PricesHidden
    {
        get { var s = Load(); return s.PricesHidden ?? s.AmountsHidden; }
        // The other flag is resolved from the legacy field before saving, so changing prices alone
        // does not lose a duration setting that existed only as AmountsHidden. AmountsHidden stays
        // true only while both are hidden.
        set { var s = Load(); var dur = s.DurationsHidden ?? s.AmountsHidden; Store(s with { PricesHidden = value, DurationsHidden = dur, AmountsHidden = value && dur }); }
    }

    /// <summary>Süre bilgisi kart üzerinde gizli.
    /// Ayrı alan yoksa eski tek alandan okunur (geriye dönük).</summary>
    public static bool DurationsHidden
    {
        get { var s = Load(); return s.DurationsHidden ?? s.AmountsHidden; }
        // Mirrors the PricesHidden setter: the price flag is filled from the legacy field and
        // AmountsHidden is recomputed as the AND of both.
        set { var s = Load(); var price = s.PricesHidden ?? s.AmountsHidden; Store(s with { PricesHidden = price, DurationsHidden = value, AmountsHidden = price && value }); }
    }

    /// <summary>Aktivite akışının gizlilik modu.</summary>
    public static FeedPrivacyMode FeedPrivacyMode
    {
        get => ViewPrivacy.ParseFeedMode(Load().FeedPrivacyMode);
        set => Store(Load() with { FeedPrivacyMode = ViewPrivacy.GetKey(value) });
    }

    public static bool NamesMasked
    {
        get => Load().NamesMasked;
        set => Store(Load() with { NamesMasked = value });
    }

    public static string FloorSort
    {
        get => Load().Sort;
        set => Store(Load() with { Sort = value });
    }

    public static TableIconColorPreferences TableIconColors
    {
        get
        {
            var s = Load();
            return TableIconColorPreferences.FromSaved(
                s.TableIconColorMode,
                s.TableIconOpenColor,
                s.TableIconClosedColor,
                s.TableIconFixedColor);
        }
        set
        {
            var normalized = value.Normalized();
            // Compares against the current normalized colours, so an unchanged value causes no
            // file write.
            if (normalized == TableIconColors) return;
            Store(Load() with
            {
                TableIconColorMode = TableIconAppearance.GetKey(normalized.Mode),
                TableIconOpenColor = normalized.OpenColor,
                TableIconClosedColor = normalized.ClosedColor,
                TableIconFixedColor = normalized.FixedColor,
            });
        }
    }

    static FloorSettings _current = Defaults();
    static bool _loaded, _fileExistedAtLoad, _readOnlyStorage;

    /// <summary>Değişiklikler yalnız bellekte tutulur, diske yazılmaz.</summary>
    internal static void UseReadOnlyStorage() => _readOnlyStorage = true;

    /// <summary>
    /// Switching files clears the cache and the file-existed flag, so the next read loads from the
    /// new path. A null path falls back to the default location under LocalApplicationData.
    /// </summary>
    internal static void UseStorageFile(string? path, bool readOnly)
    {
        _settingsPath = path ?? DefaultSettingsPath;
        _readOnlyStorage = readOnly;
        _loaded = false;
        _fileExistedAtLoad = false;
        _current = Defaults();
    }

    /// <summary>
    /// Reads the file at most once per storage selection; every later call returns the cached
    /// record. A read or parse failure is logged and leaves the defaults in place, so a corrupt
    /// file never stops the UI. A file that deserializes to null also keeps the defaults.
    /// </summary>
    static FloorSettings Load()
    {
        if (_loaded) return _current;
        _loaded = true;
        try
        {
            _fileExistedAtLoad = File.Exists(SettingsPath);
            if (_fileExistedAtLoad)
            {
                // Fields missing from older files take the record's parameter defaults, so files
                // written before a field existed still load.
                if (JsonSerializer.Deserialize<FloorSettings>(File.ReadAllText(SettingsPath)) is { } loaded)
                {
                    // Eski tek AmountsHidden alanından ayrık fiyat/süre bayrakları çözülür.
                    var (prices, durations) = ViewPrivacy.ResolveSplitFlags(loaded.AmountsHidden, loaded.PricesHidden, loaded.DurationsHidden);
                    var mode = TableIconColorPreferences.FromSaved(
                        loaded.TableIconColorMode,
                        loaded.TableIconOpenColor,
                        loaded.TableIconClosedColor,
                        loaded.TableIconFixedColor);
                    // Null strings from older or hand-edited files are filled here, so getters
                    // like FloorSort can return Sort without a null check. Feed privacy and icon
                    // colours are parsed and re-keyed so only normalized keys stay in memory.
                    _current = loaded with
                    {
                        Sort = loaded.Sort ?? "name",
                        TimelineFilter = loaded.TimelineFilter ?? "all",
                        FeedFilter = loaded.FeedFilter ?? "all",
                        PricesHidden = prices,
                        DurationsHidden = durations,
                        FeedPrivacyMode = ViewPrivacy.GetKey(ViewPrivacy.ParseFeedMode(loaded.FeedPrivacyMode)),
                        TableIconColorMode = TableIconAppearance.GetKey(mode.Mode),
                        TableIconOpenColor = mode.OpenColor,
                        TableIconClosedColor = mode.ClosedColor,
                        TableIconFixedColor = mode.FixedColor,
                        // SalesGridColumns ham anahtar olarak korunur; çözümleme
                        // gösterim anında yapılır.
                    };
                }
            }
        }
        catch (Exception ex) { UiLog.Error("FloorPrefsLoad", ex); }
        return _current;
    }

    /// <summary>
    /// Every setter goes through here: the in-memory record is replaced first, so reads see the new
    /// value even when the disk write fails or storage is read-only.
    /// </summary>
    static void Store(FloorSettings settings)
    {
        // A null notice is resolved once, using whether a file existed at load time and the saved
        // position, so the stored value is decided at the first write, not left null.
        if (settings.ActionMenuNotice is null)
            settings = settings with { ActionMenuNotice = ActionMenuNotice.Resolve(_fileExistedAtLoad, settings.ActionMenuPosition, null) };
        _current = settings;
        // Marks the cache as loaded so a later Load does not overwrite this in-memory change with
        // the file contents.
        _loaded = true;
        if (_readOnlyStorage) return;
        try
        {
            // The folder under LocalApplicationData may not exist on first run; CreateDirectory
            // does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The whole record is written each time; write errors are logged and swallowed, so the
            // setting then lasts only for this session.
            AtomicFile.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch (Exception ex) { UiLog.Error("FloorPrefsSave", ex); }
    }
}

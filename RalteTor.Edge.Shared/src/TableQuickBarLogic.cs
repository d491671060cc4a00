/*
 * Pure static rules for the table grid filters and the quick action bar, with no shared state
 * between calls. ClassifyDeviceKind turns type, category or zone and name text into an icon kind
 * and then folds it into Pc, Ps or Other. ShouldShowTypeFilter and MatchesFilter then use those
 * kinds to decide the type selector and which rows match. EvaluateActions takes one input snapshot
 * and runs a separate evaluator per button. Most evaluators check permission first, then
 * selection, then table state, and the first failing check sets a disabled state whose tooltip
 * gives the reason.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Cihaz grupları + hızlı barın sade, mağaza uyumlu yetki/enable kuralları.
/// </summary>
public static class TableQuickBarLogic
{
    public const double DisabledButtonOpacity = 0.35;

    public const double EnabledButtonOpacity = 1.0;

    /// <summary>Segment etiketinden tür filtresi (case-insensitive).</summary>
    public static TableTypeFilter ParseTypeFilter(string tag)
    {
        // Tags are compared ordinally and ignoring case, so "PC" and "Ps" match. A null, empty or
        // unknown tag falls through to All, which shows every row.
        if (string.Equals(tag, "pc", StringComparison.OrdinalIgnoreCase))
        {
            return TableTypeFilter.Pc;
        }

        if (string.Equals(tag, "ps", StringComparison.OrdinalIgnoreCase))
        {
            return TableTypeFilter.Ps;
        }

        return TableTypeFilter.All;
    }

    /// <summary>
    /// Tür/kategori/bölge metinlerinden grid satırının PC/PlayStation/Diğer sınıfını türetir.
    /// </summary>
    public static TableDeviceKind ClassifyDeviceKind(string? type, string? categoryName, string? zone, string? tableName)
    {
        // A null or whitespace category name falls back to the zone. For example, category "" with
        // zone "PS Salon" passes "PS Salon" to the resolver.
        var categoryLike = !string.IsNullOrWhiteSpace(categoryName) ? categoryName : zone;
        var kind = TableIconKinds.Resolve(type, categoryLike, tableName);
        // PlayStation and ConsoleOther icons both become Ps, Pc stays Pc, and every other icon
        // kind becomes Other.
        return DeviceKindOf(kind);
    }

    /// <summary>Hazır hesaplanmış simgeden aynı sınıfı verir.</summary>
    public static TableDeviceKind DeviceKindOf(TableIconKind kind) => kind switch
    {
        TableIconKind.Pc => TableDeviceKind.Pc,
        TableIconKind.PlayStation or TableIconKind.ConsoleOther => TableDeviceKind.Ps,
        _ => TableDeviceKind.Other,
    };

    /// <summary>Tür seçici yalnızca hem PC hem PS satırı varsa görünsün.</summary>
    public static bool ShouldShowTypeFilter(IEnumerable<TableDeviceKind>? deviceKinds)
    {
        // A null sequence hides the selector, the same result as an empty one.
        if (deviceKinds is null)
        {
            return false;
        }

        var sawPc = false;
        var sawPs = false;
        // Other kinds change neither flag. The loop stops as soon as both kinds have appeared:
        // [Other, Pc, Ps, …] returns true on the third item without reading the rest.
        foreach (var kind in deviceKinds)
        {
            if (kind is TableDeviceKind.Pc)
            {
                sawPc = true;
            }
            else if (kind is TableDeviceKind.Ps)
            {
                sawPs = true;
            }

            if (sawPc && sawPs)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Kategori + tür filtresini uygular.</summary>
    public static bool MatchesFilter(
        string? tableGroupKey,
        string? selectedCategoryFilter,
        TableDeviceKind deviceKind,
        TableTypeFilter selectedTypeFilter,
        bool typeFilterVisible = true)
    {
        // A blank category selection means no category filter. Otherwise the group key must equal
        // the selection in the current culture, ignoring case, and a null group key never matches
        // a non-blank selection.
        if (!string.IsNullOrWhiteSpace(selectedCategoryFilter) &&
            !string.Equals(tableGroupKey, selectedCategoryFilter, StringComparison.CurrentCultureIgnoreCase))
        {
            return false;
        }

        // When the selector is hidden, a Pc or Ps choice left over from earlier is ignored, so it
        // cannot hide rows the user has no way to unfilter.
        var effectiveType = typeFilterVisible ? selectedTypeFilter : TableTypeFilter.All;
        // All, and any value other than Pc or Ps, lets every device kind through.
        return effectiveType switch
        {
            TableTypeFilter.Pc => deviceKind == TableDeviceKind.Pc,
            TableTypeFilter.Ps => deviceKind == TableDeviceKind.Ps,
            _ => true,
        };
    }

    /// <summary>
    /// Hızlı bar düğmelerinin enabled/tooltip değerlendirmesini girdi durumuna göre hesaplar.
    /// </summary>
    public static QuickBarEvaluationResult EvaluateActions(QuickBarEvaluationInput input)
    {
        // The chip counts as selected only when the flag is set and the name is non-blank; a
        // selected table named "  " shows the placeholder. The per-button evaluators check
        // input.HasSelection alone.
        var hasSelection = input.HasSelection && !string.IsNullOrWhiteSpace(input.SelectedTableName);
        // The null-forgiving operator relies on hasSelection having already proved the name
        // non-blank.
        var effectiveSelectionLabel = hasSelection ? input.SelectedTableName!.Trim() : "Masa seçilmedi";

        // Each evaluator reads only the input, so the order of these calls does not change the
        // result.
        var openUntimed = EvaluateOpenUntimed(input);
        var timed = EvaluateTimed(input);
        var pause = EvaluatePause(input);
        var resume = EvaluateResume(input);
        var order = EvaluateOrder(input);
        var (attachCustomer, attachCustomerBadge) = EvaluateAttachCustomer(input);
        var recentClosed = EvaluateRecentClosed(input);
        var (outage, outageToggleMode) = EvaluateOutage(input);
        var quickSale = EvaluateQuickSale(input);

        return new QuickBarEvaluationResult(
            SelectedTableChipText: effectiveSelectionLabel,
            HasSelectedTable: hasSelection,
            OpenUntimed: openUntimed,
            Timed: timed,
            Pause: pause,
            Resume: resume,
            Order: order,
            AttachCustomer: attachCustomer,
            CustomerBadgeText: attachCustomerBadge,
            RecentClosed: recentClosed,
            Outage: outage,
            OutageResumeMode: outageToggleMode,
            QuickSale: quickSale);
    }

    /// <summary>
    /// Checks run in order, permission, selection, occupancy, maintenance, and the first failure
    /// decides the tooltip. A user without permission and without a selection sees the permission
    /// message.
    /// </summary>
    private static QuickActionButtonState EvaluateOpenUntimed(QuickBarEvaluationInput input)
    {
        if (!input.CanOpenSession)
        {
            return new QuickActionButtonState(false, "Kullanıma Aç — bu işlem için yetkiniz yok");
        }

        if (!input.HasSelection)
        {
            return new QuickActionButtonState(false, "Kullanıma Aç — önce bir masa seçin");
        }

        // A table is treated as in use if it is occupied locally or remotely.
        if (input.IsOccupied || input.IsRemoteOccupied)
        {
            return new QuickActionButtonState(false, "Kullanıma Aç — masa zaten kullanımda");
        }

        if (input.IsMaintenance)
        {
            return new QuickActionButtonState(false, "Kullanıma Aç — masa bakımda");
        }

        return new QuickActionButtonState(true, "Kullanıma Aç — boş masayı süresiz başlatır");
    }

    private static QuickActionButtonState EvaluateTimed(QuickBarEvaluationInput input)
    {
        if (!input.CanManageTime)
        {
            return new QuickActionButtonState(false, "Süreli — bu işlem için yetkiniz yok");
        }

        if (!input.HasSelection)
        {
            return new QuickActionButtonState(false, "Süreli — önce bir masa seçin");
        }

        // Remote occupancy blocks only when the table is not also occupied locally.
        if (input.IsRemoteOccupied && !input.IsOccupied)
        {
            return new QuickActionButtonState(false, "Süreli — bulut oturumuna kasadan süre eklenemez");
        }

        // Maintenance blocks only an idle table, so an occupied table under maintenance can still
        // get extra time.
        if (!input.IsOccupied && input.IsMaintenance)
        {
            return new QuickActionButtonState(false, "Süreli — masa bakımda");
        }

        return new QuickActionButtonState(true, "Süreli — boşta süreli başlatır, doluda süre ekler");
    }

    private static QuickActionButtonState EvaluatePause(QuickBarEvaluationInput input)
    {
        if (!input.CanPauseResume)
        {
            return new QuickActionButtonState(false, "Dondur — bu işlem için yetkiniz yok");
        }

        if (!input.HasSelection)
        {
            return new QuickActionButtonState(false, "Dondur — önce bir masa seçin");
        }

        if (!input.IsOccupied)
        {
            return new QuickActionButtonState(false, "Dondur — yalnızca açık masada kullanılabilir");
        }

        // This check must come before the plain paused check. An auto-paused session stays enabled
        // so it can be made permanent, while a manually paused one is disabled below.
        if (input.IsPaused && input.IsAutoPaused)
        {
            // Otomatik (süre dolunca) duraklatmayı manuele çevir.
            return new QuickActionButtonState(true, "Dondur — süresi doldu: geçici duraklamayı kalıcı yapar");
        }

        if (input.IsPaused)
        {
            return new QuickActionButtonState(false, "Dondur — masa zaten duraklatılmış");
        }

        return new QuickActionButtonState(true, "Dondur — aktif oturumu duraklatır");
    }

    private static QuickActionButtonState EvaluateResume(QuickBarEvaluationInput input)
    {
        if (!input.CanPauseResume)
        {
            return new QuickActionButtonState(false, "Devam — bu işlem için yetkiniz yok");
        }

        if (!input.HasSelection)
        {
            return new QuickActionButtonState(false, "Devam — önce bir masa seçin");
        }

        if (!input.IsOccupied)
        {
            return new QuickActionButtonState(false, "Devam — yalnızca açık masada kullanılabilir");
        }

        // Any paused session can be resumed, whether it was paused automatically or manually.
        if (!input.IsPaused)
        {
            return new QuickActionButtonState(false, "Devam — masa duraklatılmış değil");
        }

        return new QuickActionButtonState(true, "Devam — duraklatılmış oturumu sürdürür");
    }

    private static QuickActionButtonState EvaluateOrder(QuickBarEvaluationInput input)
    {
        if (!input.CanOrder)
        {
            return new QuickActionButtonState(false, "Sipariş — bu işlem için yetkiniz yok");
        }

        if (!input.HasSelection)
        {
            return new QuickActionButtonState(false, "Sipariş — önce bir masa seçin");
        }

        if (!input.IsOccupied)
        {
            return new QuickActionButtonState(false, "Sipariş — yalnızca açık masada sipariş eklenebilir");
        }

        return new QuickActionButtonState(true, "Sipariş — seçili masaya sipariş ekler");
    }

    /// <summary>
    /// The badge is null when disabled or when no customer is attached. It is a percent text when
    /// there is a positive discount, and "✓" for a customer with no discount.
    /// </summary>
    private static (QuickActionButtonState State, string? Badge) EvaluateAttachCustomer(QuickBarEvaluationInput input)
    {
        if (!input.CanAttachCustomer)
        {
            return (new QuickActionButtonState(false, "Müşteri Ata — bu işlem için yetkiniz yok"), null);
        }

        if (!input.HasSelection)
        {
            return (new QuickActionButtonState(false, "Müşteri Ata — önce bir masa seçin"), null);
        }

        if (!input.IsOccupied)
        {
            return (new QuickActionButtonState(false, "Müşteri Ata — yalnızca açık masada müşteri atanabilir"), null);
        }

        if (input.HasCustomer)
        {
            // Sadakat indirimi varsa yüzdeyi rozet olarak göster; yoksa bağlı müşteri adını belirt.
            var name = string.IsNullOrWhiteSpace(input.CustomerName) ? "Müşteri" : input.CustomerName!.Trim();

            // Zero or negative discounts fall through to the checkmark badge. The "0.##" format
            // drops trailing zeros, so 12.50 becomes "%12.5" and 10 becomes "%10", using the
            // current culture's decimal separator.
            if (input.CustomerDiscountPercent > 0m)
            {
                var percentText = $"%{input.CustomerDiscountPercent:0.##}";
                return (new QuickActionButtonState(true, $"Müşteri Ata — bağlı: {name} ({percentText} sadakat indirimi)"), percentText);
            }

            return (new QuickActionButtonState(true, "Müşteri Ata — bağlı: " + name + " (değiştirmek için tıklayın)"), "✓");
        }

        return (new QuickActionButtonState(true, "Müşteri Ata — oturuma müşteri bağlar (sadakat indirimi uygular)"), null);
    }

    /// <summary>
    /// Only permission matters here; no selection or table state is checked.
    /// </summary>
    private static QuickActionButtonState EvaluateRecentClosed(QuickBarEvaluationInput input)
    {
        if (!input.CanRecentClosed)
        {
            return new QuickActionButtonState(false, "Kapatılan Hesaplar — bu işlem için yetkiniz yok");
        }

        return new QuickActionButtonState(true, "Kapatılan Hesaplar — son kapatılan hesapları görüntüler");
    }

    private static (QuickActionButtonState State, bool ToggleMode) EvaluateOutage(QuickBarEvaluationInput input)
    {
        // Aynı düğme: akış açıkken "Kesinti", açık oturum kalmayıp duraklatılmışlar kalınca "Elektrik Geldi (Tümünü Devam Ettir)".
        var toggleMode = !input.AnyRunningOnFloor && input.AnyPausedOnFloor;
        var baseLabel = toggleMode ? "Elektrik Geldi (Tümünü Devam Ettir)" : "Elektrik Kesintisi";

        if (!input.CanOutage)
        {
            return (new QuickActionButtonState(false, baseLabel + " — bu işlem için yetkiniz yok"), toggleMode);
        }

        // A busy operation disables the button after the permission check but before the floor
        // state is checked.
        if (input.OutageBusy)
        {
            return (new QuickActionButtonState(false, baseLabel + " — işlem devam ediyor"), toggleMode);
        }

        // With nothing running or paused, toggleMode is already false, so the literal false
        // matches the computed value.
        if (!input.AnyRunningOnFloor && !input.AnyPausedOnFloor)
        {
            return (new QuickActionButtonState(false, baseLabel + " — salonda açık oturum yok"), false);
        }

        var tip = toggleMode
            ? baseLabel + " — duraklatılmış tüm masaları devam ettirir"
            : baseLabel + " — tüm aktif masaları tek tıkla duraklatır";

        return (new QuickActionButtonState(true, tip), toggleMode);
    }

    /// <summary>
    /// As with the closed-bills button, permission is the only gate.
    /// </summary>
    private static QuickActionButtonState EvaluateQuickSale(QuickBarEvaluationInput input)
    {
        if (!input.CanQuickSale)
        {
            return new QuickActionButtonState(false, "Hızlı Satış — bu işlem için yetkiniz yok");
        }

        return new QuickActionButtonState(true, "Hızlı Satış — masa açmadan doğrudan ürün satışı yapar");
    }
}

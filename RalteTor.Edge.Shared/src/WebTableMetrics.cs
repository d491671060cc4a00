namespace RalteTor.Edge.Shared;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Web'deki masa kartı izgarası ölçülerini (TablesPage.tsx: TILE_SIZE, GRID_COLUMNS)
/// aynı şekilde hesaplayan salt-hesap katmanı. Reaktif abonelik YOK: boyutlar
/// ölçülen kapsayıcı genişliğinden türetilir.
/// </summary>
public static class WebTableMetrics
{
    // Sınırlar — Tables.tsx TILE_MIN/TILE_MAX, GRID_COLUMNS min/max.
    public const int CellMin = 56;
    public const int CellMaxTabs = 200;
    public const int CellMaxSingle = 240;
    public const int GridGapTabs = 12;
    public const int GridGapSingle = 8;
    public const int ColumnsMin = 3;
    public const int ColumnsMax = 15;
    public const int ColumnsDefault = 6;
    public const int CellInitial = 110;

    // ── Rezervasyon / Hareket-Detay paneli ──
    // Web GRID_DETAIL_BREAKPOINT/DETAIL_PANEL_WIDTH (TablesPage.tsx).
    public const int DetailPanelBreakpoint = 1280;
    public const int DetailPanelWidth = 352;

    /// <summary>Üst başlık şeridi yüksekliği.</summary>
    public const int HeaderHeight = 52;

    // Rezervasyon kart ölçüleri (TablesPage.tsx FIT_CARD_MIN_WIDTH/MIN_HEIGHT,
    // RES_CARD_MAX_WIDTH/HEIGHT).
    public const int FitCardMinWidth = 104;
    public const int FitCardMinHeight = 68;
    public const int FitCardMaxWidth = 240;
    public const int FitCardMaxHeight = 160;
    /// <summary>Hareket/İptal grid tile: width 84–120, height 70–108.</summary>
    public const int ClassicTileMinWidth = 84;
    public const int ClassicTileMinHeight = 70;
    public const int ClassicTileMaxWidth = 120;
    public const int ClassicTileMaxHeight = 108;
    public const int CompactCardHeight = 84;

    /// <summary>Tables.tsx FIT_COMPACT_GLYPH_SIZE = 26 (tek sembol).</summary>
    private const int CompactGlyph = 26;

    /// <summary>Büyük sembolün alt eşiği; altında kompakt sembol kullanılır.</summary>
    private const int MinLargeGlyph = 40;

    /// <summary>Tables.tsx FIT_MIN_CARD_NAME_WIDTH.</summary>
    private const int MinCardNameWidth = 88;

    /// <summary>Kartın yan iç boşluğu.</summary>
    private const int CardSidePadding = 12;

    /// <summary>Sembol ile isim arasındaki boşluk.</summary>
    private const int CardGlyphGap = 6;

    /// <summary>TablesPage.tsx FIT_GAP — rezervasyon sayfasının fiziki kart arası boşluğu.</summary>
    public const int FitGap = 8;

    /// <summary>.reservation-card-container border-[1px].</summary>
    public const int CardBorderPx = 1;

    /// <summary>index.css .arm-badge CSS değerleri.</summary>
    public const int ArmBadgeIconGap = 1;
    public const int ArmBadgePadX = 4;
    public const int ArmBadgePadY = 1;
    public const int ArmBadgeNameGap = 4;
    public const int ArmBadgeTopInset = 1;

    /// <summary>
    /// Kol rozeti düzen eşikleri: kart bu genişliklerin altındaysa 3 ya da 4 ikon tek
    /// sıraya dizilmez.
    /// </summary>
    public const int ArmBadgeThreeInRowMinWidth = FitCardMinWidth + 28;
    public const int ArmBadgeFourInRowMinWidth = ArmBadgeThreeInRowMinWidth + 28;
    public const int ArmBadgeNameRoomMin = 52;

    /// <summary>
    /// Rozetin yanında kalan isim alanı bu zeminin altına düşecekse rozet çizilmez.
    /// </summary>
    public const int ArmBadgeNameRoomFloor = 44;

    /// <summary>
    /// GameId/Motor/Controller/KolRozeti rozet satırı yüksekliği.
    /// </summary>
    public const int NameRowBadgeHeight = 18;

    /// <summary>
    /// Kol rozeti ile isim şeridi çakışma hesabının ölçüleri.
    /// </summary>
    private const int CardNameChromeX = 26;        // 13 + 13
    private const int DotClearanceFreeSize = 10;
    private const double CardNameChromeY = 14.4;
    private const double MetaLineHeightFactor = 1.33;
    private const double NameBandSafety = 1.5;

    /// <summary>
    /// Rezervasyon kartlarını alana sığdırır. Ölçü ya da masa sayısı ≤ 0 ise
    /// {6, minW, minH, false} döner.
    /// </summary>
    public static FloorFit FitFloor(double width, double height, int tableCount, int gap = FitGap) =>
        Fit(width, height, tableCount, gap, FitCardMinWidth, FitCardMinHeight, FitCardMaxWidth, FitCardMaxHeight);

    /// <summary>Hareket/İptal sayfaları — ClassicTile* sabitleri.</summary>
    public static FloorFit FitClassic(double width, double height, int tableCount, int gap = FitGap) =>
        Fit(width, height, tableCount, gap, ClassicTileMinWidth, ClassicTileMinHeight, ClassicTileMaxWidth, ClassicTileMaxHeight);

    /// <summary>
    /// Ortak sütun/boyut seçim döngüsü: en geniş kart alanını veren sütun sayısı seçilir;
    /// hiçbiri minimuma sığmazsa minimum genişliğe göre taşan bir düzen döner.
    /// </summary>
    private static FloorFit Fit(double width, double height, int tableCount, int gap, int minWidth, int minHeight, int maxWidth, int maxHeight)
    {
        // An unmeasured container or an empty table list still gets a usable layout, the default 6
        // columns at minimum size, with the overflow flag false.
        if (width <= 0d || height <= 0d || tableCount <= 0)
        {
            return new FloorFit(ColumnsDefault, minWidth, minHeight, false);
        }

        FloorFit? best = null;
        var bestArea = -1;
        // Columns are tried from 1 up to min(15, tableCount); with 7 tables only 1..7 are tried,
        // so no layout has a column with no table.
        for (var columns = 1; columns <= Math.Min(ColumnsMax, tableCount); columns++)
        {
            // Rows come from a ceiling division: 10 tables in 4 columns need 3 rows, and the last
            // row holds 2.
            var rows = (int)Math.Ceiling(tableCount / (double)columns);
            // The gaps are taken off before dividing. A width of 500 with 4 columns and gap 8
            // gives floor((500-24)/4) = 119.
            var fitW = (int)Math.Floor((width - (gap * (columns - 1))) / columns);
            var fitH = (int)Math.Floor((height - (gap * (rows - 1))) / rows);
            // A column count whose cards would be under the minimum in either direction is
            // skipped. It is not clamped up, so a chosen layout never overflows.
            if (fitW < minWidth || fitH < minHeight)
            {
                continue;
            }

            // The max clamp comes after the minimum check and before the area is computed. Several
            // column counts can then hit the same capped area.
            fitW = Math.Min(fitW, maxWidth);
            fitH = Math.Min(fitH, maxHeight);
            var area = fitW * fitH;
            // ">=" lets a later column count win a tie, so when the area is capped, the layout
            // with more columns is chosen.
            if (area >= bestArea)
            {
                bestArea = area;
                best = new FloorFit(columns, fitW, fitH, false);
            }
        }

        if (best is { } chosen)
        {
            return chosen;
        }

        // This runs only when no column count fits. The width is filled with minimum-width cards.
        // With width 300, gap 8 and min 104: floor(308/112) = 2 columns. At least 1 column is
        // always returned.
        var fallbackColumns = Math.Max(1, (int)Math.Floor((width + gap) / (minWidth + gap)));
        // The fallback keeps the same 15-column ceiling as the loop.
        fallbackColumns = Math.Min(fallbackColumns, ColumnsMax);
        var fallbackWidth = (int)Math.Floor((width - (gap * (fallbackColumns - 1))) / fallbackColumns);
        // Height is fixed at the minimum and the result is flagged true, so callers know the
        // layout overflows and must scroll.
        return new FloorFit(fallbackColumns, Math.Min(fallbackWidth, maxWidth), minHeight, true);
    }

    /// <summary>TablesPage.tsx getManualCardHeight.</summary>
    public static int ManualCardHeight(int cell) => Clamp(68, 160, Round(cell * 0.66));

    /// <summary>TablesPage.tsx cardNameFontSize — isim fontu kart yüksekliğinden.</summary>
    public static double FitNameFont(int cardHeight) =>
        cardHeight < 130 ? (cardHeight < 104 ? (cardHeight < 84 ? 12.5 : 14) : 15) : 16;

    /// <summary>
    /// Meta satırı fontu: yarım piksele yuvarlanır, 12–26 aralığında tutulur;
    /// kompakt kartta 12.
    /// </summary>
    public static double FitMetaFont(int cardWidth, int cardHeight)
    {
        // Cards shorter than 84 use the fixed compact meta font.
        if (cardHeight < CompactCardHeight)
        {
            return 12d;
        }

        // The value is doubled before rounding so the result lands on a half pixel. For height 100
        // and width 200: min(17, 22) = 17, doubled to 34, halved to 17.0.
        var raw = Math.Min(cardHeight * 0.17, cardWidth * 0.11) * 2.0;
        // Grid ölçüsü satır kaymasını deterministik tutar.
        var halves = (int)Math.Round(raw, MidpointRounding.AwayFromZero);
        var rounded = halves / 2.0;
        // The upper bound 26 only applies to tall, wide cards. A height of 160 gives 27.2, which
        // is clamped to 26.
        return Math.Clamp(rounded, 12d, 26);
    }

    /// <summary>
    /// Klasik tile sembolü: (tileHeight - 48) / 2 * 2, 22–60 aralığında.
    /// </summary>
    public static int ClassicGlyph(int tileHeight) => System.Math.Clamp((tileHeight - 48) / 2 * 2, 22, 60);

    /// <summary>
    /// Kart sembolü: yüksekliğin %62'si 4'ün katına yuvarlanır, isim alanına göre
    /// sınırlanır; 40'ın altında kompakt sembol kullanılır.
    /// </summary>
    public static int FitGlyph(int cardWidth, int cardHeight)
    {
        if (cardHeight < CompactCardHeight)
        {
            return CompactGlyph;
        }

        // The glyph is 62% of the height, rounded to a multiple of 4. For height 100: 62/4 = 15.5,
        // rounded away from zero to 16, times 4 is 64.
        var raw = (int)Math.Round(cardHeight * 0.62 / 4.0, MidpointRounding.AwayFromZero) * 4;
        // The glyph may only take width left after padding, gap and the minimum name width. Width
        // 160 gives (160-12-6-88)/4*4 = 52.
        var widthLimit = ((cardWidth - CardSidePadding - CardGlyphGap - MinCardNameWidth) / 4) * 4;
        var glyph = Math.Min(raw, widthLimit);
        // If the width limit drops below 40, even to zero or a negative value, the glyph falls
        // back to the compact size instead of a tiny or negative one.
        return glyph < MinLargeGlyph ? CompactGlyph : glyph;
    }

    /// <summary>
    /// A card counts as compact exactly when its glyph is the compact glyph, through either the
    /// height rule or the width rule.
    /// </summary>
    public static bool IsCompactCard(int cardWidth, int cardHeight) => FitGlyph(cardWidth, cardHeight) == CompactGlyph;

    /// <summary>TablesPage.tsx updateCardMetrics — cardNameInsetLeft hesabı (boş masa ismi).</summary>
    public static int EmptyCardNameInset(int cardWidth, int cardHeight) =>
        IsCompactCard(cardWidth, cardHeight) ? CardSidePadding - 4 : (FitGlyph(cardWidth, cardHeight) + CardGlyphGap);

    /// <summary>
    /// The argument order is (min, max, value), unlike Math.Clamp. With min &gt; max the result is
    /// min.
    /// </summary>
    public static int Clamp(int min, int max, int value) => Math.Max(min, Math.Min(max, value));

    public static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Kapsayıcı genişliğinden hücre ölçüsü; 56 ile cellMax arasında tutulur.
    /// </summary>
    public static int Cell(double containerWidth, int columns, int gap, int cellMax)
    {
        // A column count below 1 is raised to 1 to avoid division by zero.
        if (columns < 1)
        {
            columns = 1;
        }

        var raw = (containerWidth - (gap * (columns - 1))) / columns;
        // The floor happens before the clamp, so fractional widths never round up.
        return Clamp(CellMin, cellMax, (int)Math.Floor(raw));
    }

    /// <summary>Tab modu — gridGap 12, tileSizeMax 200.</summary>
    public static int CellForTabs(double containerWidth, int columns) => Cell(containerWidth, columns, GridGapTabs, CellMaxTabs);

    /// <summary>Single modu — gridGap 8, tileSizeMax 240.</summary>
    public static int CellForSingle(double containerWidth, int columns) => Cell(containerWidth, columns, GridGapSingle, CellMaxSingle);

    public static int NormalizeColumns(int columns) => Clamp(ColumnsMin, ColumnsMax, columns);

    /// <summary>iconSize = clamp(18, 64, round(cell*0.44)).</summary>
    public static int IconPx(int cell) => Clamp(18, 64, Round(cell * 0.44));

    /// <summary>
    /// İkon içindeki gerçek logo boyutu (orantılı ölçek, 20–40).
    /// </summary>
    public static int GlyphPx(int cell) => Math.Min(IconPx(cell), Clamp(20, 40, Round(IconPx(cell) * 0.68)));
    public static int NameFont(int cell) => Clamp(9, 16, Round(cell * 0.135));
    public static int SubFont(int cell) => Clamp(8, 13, Round(cell * 0.11));

    /// <summary>Alt/üst bant yüksekliği: SubFont×1.55.</summary>
    public static int ZoneHeight(int cell) => Round(SubFont(cell) * 1.55);
    public static int PadPx(int cell) => Clamp(3, 10, Round(cell * 0.06));
    /// <summary>
    /// The gap is half the padding, rounded away from zero: a padding of 3 gives a gap of 2.
    /// </summary>
    public static int GapPx(int cell) => Round(PadPx(cell) / 2.0);

    /// <summary>Satır noktası — max(6, round(cell*0.075)).</summary>
    public static int DotSize(int cell) => Math.Max(6, Round(cell * 0.075));

    /// <summary>
    /// Kol rozeti ikon ölçüsü — max(8, round(cell*0.10)).
    /// </summary>
    public static int ArmBadgeIcon(int cell) => Math.Max(8, Round(cell * 0.10));

    /// <summary>
    /// Rozette gösterilecek ikon sayısı: kol sayısı bilinmiyorsa ya da ≤ 0 ise 0,
    /// 1–2 kolda 2, 3 kolda 3, daha fazlasında 4.
    /// </summary>
    public static int ArmBadgeIconCount(int? armCount) =>
        armCount switch
        {
            > 0 and <= 2 => 2,
            3 => 3,
            > 3 => 4,
            _ => 0,
        };

    /// <summary>Rozet genişliği: ikonlar, ikon araları ve yatay iç boşluk.</summary>
    public static int ArmBadgeWidth(int cell, int columns) =>
        (columns * ArmBadgeIcon(cell)) + ((columns - 1) * ArmBadgeIconGap) + (2 * ArmBadgePadX);

    /// <summary>Rozet yüksekliği: ikonlar, ikon araları ve dikey iç boşluk.</summary>
    public static int ArmBadgeHeight(int cell, int rows) =>
        (rows * ArmBadgeIcon(cell)) + ((rows - 1) * ArmBadgeIconGap) + (2 * ArmBadgePadY);

    /// <summary>Satır noktasının rozetten ayrıca istediği yatay pay.</summary>
    public static int ArmBadgeDotClearance(int cell) => Math.Max(0, DotSize(cell) - DotClearanceFreeSize);

    /// <summary>Rozetin yanında isme kalan genişlik.</summary>
    public static int ArmBadgeNameRoom(int cardWidth, int columns) =>
        cardWidth - CardNameChromeX - ArmBadgeNameGap - ArmBadgeWidth(cardWidth, columns) - ArmBadgeDotClearance(cardWidth);

    /// <summary>Kartta isim şeridine kalan dikey alan.</summary>
    public static double ArmBadgeNameBand(int cardWidth, int cardHeight) =>
        cardHeight - CardNameChromeY - (FitMetaFont(cardWidth, cardHeight) * MetaLineHeightFactor) - NameBandSafety;

    /// <summary>
    /// Kol rozeti yerleşimi: sığıyorsa tek sıra, dar kartta 2x2; isim alanı zeminin
    /// altına düşerse rozet çizilmez.
    /// </summary>
    public static ArmBadgeArrangement ArmBadgeLayout(int cardWidth, int cardHeight, int iconCount, bool belowOtherBadges = false)
    {
        // No arm count, or a card narrower than the minimum fit width, means no badge at all.
        if (iconCount <= 0 || cardWidth < FitCardMinWidth)
        {
            return ArmBadgeArrangement.None;
        }

        var icons = Math.Min(iconCount, 4);
        // When other badges already occupy the name row, their height (18) is taken off the
        // vertical room.
        var band = ArmBadgeNameBand(cardWidth, cardHeight) - ArmBadgeTopInset
            - (belowOtherBadges ? NameRowBadgeHeight : 0);
        // If even one row of icons does not fit vertically, nothing is drawn. The checks that
        // follow assume at least one row fits.
        if (ArmBadgeHeight(cardWidth, 1) > band)
        {
            return ArmBadgeArrangement.None;
        }

        var single = new ArmBadgeArrangement(icons, 1);
        // The 1-2 icon threshold equals the minimum width that passed the first check, so 1-2
        // icons always stay in a single row.
        var singleRowMinWidth = icons switch
        {
            <= 2 => FitCardMinWidth,
            3 => ArmBadgeThreeInRowMinWidth,
            _ => ArmBadgeFourInRowMinWidth,
        };

        if (cardWidth >= singleRowMinWidth)
        {
            return single;
        }

        // Narrow cards prefer a 2x2 grid when two rows fit. That holds at most 4 icons, so 3 icons
        // also become 2x2.
        if (ArmBadgeHeight(cardWidth, 2) <= band)
        {
            return new ArmBadgeArrangement(2, 2);
        }

        // The width check uses the single-row layout, since that is the only layout still possible
        // here.
        if (ArmBadgeNameRoom(cardWidth, icons) < ArmBadgeNameRoomFloor)
        {
            return ArmBadgeArrangement.None;
        }

        return single;
    }

    /// <summary>Satır yüksekliği ≈1.35×font-size.</summary>
    public static int NameLineHeight(int cell) => Round(NameFont(cell) * 1.35);

    /// <summary>İsim bloğu — 2 satır sabit.</summary>
    public static int NameBlockHeight(int cell) => NameLineHeight(cell) * 2;

    /// <summary>
    /// Kart yüksekliği: 2 + 2*pad + iki bant + üç aralık + ikon + isim bloğu.
    /// </summary>
    public static int CardHeight(int cell) =>
        2 + (2 * PadPx(cell)) + ZoneHeight(cell) + GapPx(cell) + IconPx(cell) + GapPx(cell) + NameBlockHeight(cell) + GapPx(cell) + ZoneHeight(cell);

    /// <summary>
    /// Tarife adından kol sayısı: "2-kol" → 2; "2-4 kol" → 2; "tek kol" → 1;
    /// eşleşme yoksa null.
    /// </summary>
    public static int? ParseArmCount(string? tariffName)
    {
        if (string.IsNullOrWhiteSpace(tariffName))
        {
            return null;
        }

        // The first number before "kol" wins: in "2-4 kol" the regex cannot match "2-" followed by
        // "4", so it backtracks to "4 kol". This returns 4, while the summary says 2.
        var rangeMatch = Regex.Match(tariffName, @"(\d+)\s*[-\s]?\s*kol", RegexOptions.IgnoreCase);
        // TryParse stops a digit run too long for int from throwing; that case falls through to
        // the "tek" check.
        if (rangeMatch.Success && int.TryParse(rangeMatch.Groups[1].Value, out var count))
        {
            return count;
        }

        // This is only tried when there is no number. Matching ignores case, with an optional dash
        // or space.
        if (Regex.IsMatch(tariffName, @"tek\s*[-\s]?\s*kol", RegexOptions.IgnoreCase))
        {
            return 1;
        }

        return null;
    }

    /// <summary>Süre biçimi: 60 dakikanın altında "N dk", üstünde "s:dd".</summary>
    public static string FormatDuration(int minutes)
    {
        // Negative input is shown as "0 dk". From 60 upward hours are not capped: 135 gives
        // "2:15".
        minutes = Math.Max(0, minutes);
        return minutes < 60 ? $"{minutes} dk" : $"{minutes / 60}:{minutes % 60:00}";
    }
}

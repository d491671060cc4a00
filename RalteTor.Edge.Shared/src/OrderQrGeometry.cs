namespace RalteTor.Edge.Shared;

using System.Collections.Generic;

/// <summary>QR boyut sınırları ve çift kartlı A4 sayfa düzeni.</summary>
public static class OrderQrGeometry
{
    /// <summary>Poster QR kutusu (mm).</summary>
    public const double PosterQrMm = 130;

    /// <summary>Kart QR kutusu (mm).</summary>
    public const double CardQrMm = 60;

    /// <summary>Posterde en küçük modül genişliği (mm).</summary>
    public const double PosterMinModuleMm = 2.5;

    public const double CardMinModuleMm = 1;

    public const double CardWidthMm = 100;

    public const double CardHeightMm = 150;

    public const int CardsPerSheet = 2;

    public const double SheetWidthMm = 210;

    public const double SheetHeightMm = 297;

    public const double CutGuideMarginMm = 7;

    /// <summary>URL uzunsa ya da modül genişliği sınırın altındaysa QR yoğundur.</summary>
    public static bool IsDense(OrderQrLinkDto link, OrderQrFormat format)
        => link.Url.Length > OrderQrLink.RecommendedMaxLength || ModuleWidthMm(link.Modules.Count, format) < MinModuleMm(format);

    /// <summary>Slottaki kartın sol üst köşesi (mm); kartlar dikeyde ortalanır.</summary>
    public static (double X, double Y) CardOriginMm(int slot) => (5 + slot * CardWidthMm, (SheetHeightMm - CardHeightMm) / 2);

    /// <summary>Sayfadaki kartlar için kesme kılavuzları.</summary>
    public static IReadOnlyList<Segment> CutGuides(int cardsOnSheet)
    {
        // Counts outside 1..2 are clamped, so zero still draws guides for one card.
        int shown = Math.Clamp(cardsOnSheet, 1, CardsPerSheet);
        var (cardLeft, top) = CardOriginMm(0);
        double bottom = top + CardHeightMm;
        // Kesme kılavuzları yalnız yerleştirilmiş slotları sınırlar.
        double right = Math.Min(cardLeft + shown * CardWidthMm, SheetWidthMm - CutGuideMarginMm);
        // The left line starts at the 7 mm margin, since cards begin at 5 mm.
        double leftEdge = Math.Max(cardLeft, CutGuideMarginMm);

        var guides = new List<Segment>
        {
            new(leftEdge, top, right, top),
            new(leftEdge, bottom, right, bottom),
        };

        // Starting at 1 skips the left card edge; the right edge at 205 mm is past 203 mm and is
        // dropped.
        for (var i = 1; i <= shown; i++)
        {
            var x = cardLeft + i * CardWidthMm;
            if (x <= SheetWidthMm - CutGuideMarginMm)
                guides.Add(new Segment(x, top, x, bottom));
        }

        return guides;
    }

    public readonly record struct Segment(double X1, double Y1, double X2, double Y2);

    /// <summary>Biçime göre QR kutusu (mm).</summary>
    public static double QrBoxMm(OrderQrFormat format) => format == OrderQrFormat.Display ? PosterQrMm : CardQrMm;

    public static double MinModuleMm(OrderQrFormat format) => format == OrderQrFormat.Display ? PosterMinModuleMm : CardMinModuleMm;

    /// <summary>
    /// A 60 mm card with 25 modules gives 2.4 mm per module; zero modules divides to infinity,
    /// which is not dense.
    /// </summary>
    public static double ModuleWidthMm(int totalModules, OrderQrFormat format) => QrBoxMm(format) / totalModules;
}

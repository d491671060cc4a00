/*
 * Computes the top-left corner for a callout card beside a target rectangle. It tries below,
 * above, right and left in that order, then falls back to the viewport centre. Every result is
 * clamped to keep an 8-unit margin from the viewport edges.
 */
namespace RalteTor.Edge.Shared;

/// <summary>Anlatım kartının hedefe göre konumu — altı (sığmıyorsa üstü, sonra yanlar), hiçbiri sığmıyorsa ortada.</summary>
public static class GuidedTourPlacement
{
    /// <summary>Ekran kenarından boşluk.</summary>
    private const double Margin = 8;

    /// <summary>Sol-üst köşe; <paramref name="gap"/> hedefle kart arasındaki boşluk.</summary>
    public static (double Left, double Top) Place(
        double targetLeft, double targetTop, double targetWidth, double targetHeight,
        double calloutWidth, double calloutHeight, double viewportWidth, double viewportHeight, double gap = 12)
    {
        double maxLeft = viewportWidth - calloutWidth - Margin;
        double maxTop = viewportHeight - calloutHeight - Margin;

        double below = targetTop + targetHeight + gap;
        if (below + calloutHeight <= viewportHeight - Margin)
        {
            return (Clamp(targetLeft, Margin, maxLeft), Clamp(below, Margin, maxTop));
        }

        // Example: with an 800×600 viewport, a 300×100 card and a target at top 500 with height
        // 40, below would start at 552 and end at 652, past 592. So the card goes above, at 388.
        double above = targetTop - calloutHeight - gap;
        if (above >= Margin)
        {
            return (Clamp(targetLeft, Margin, maxLeft), Clamp(above, Margin, maxTop));
        }

        double rightOfTarget = targetLeft + targetWidth + gap;
        if (rightOfTarget + calloutWidth <= viewportWidth - Margin)
        {
            return (Clamp(rightOfTarget, Margin, maxLeft), Clamp(targetTop, Margin, maxTop));
        }

        double leftOfTarget = targetLeft - calloutWidth - gap;
        if (leftOfTarget >= Margin)
        {
            return (Clamp(leftOfTarget, Margin, maxLeft), Clamp(targetTop, Margin, maxTop));
        }

        double centeredLeft = (viewportWidth - calloutWidth) / 2;
        double centeredTop = (viewportHeight - calloutHeight) / 2;
        return (Clamp(centeredLeft, Margin, maxLeft), Clamp(centeredTop, Margin, maxTop));
    }

    /// <summary>
    /// When the card is larger than the viewport minus its margins, max falls below min. The card
    /// is then pinned to the margin instead of letting Math.Clamp throw.
    /// </summary>
    private static double Clamp(double value, double min, double max)
        => max < min ? min : Math.Clamp(value, min, max);
}

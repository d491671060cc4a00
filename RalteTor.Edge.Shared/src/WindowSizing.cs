namespace RalteTor.Edge.Shared;

/// <summary>
/// Pencerenin iş alanına sığdırılmış ölçüleri ve sınırları.
/// </summary>
public readonly record struct WindowBounds(double Width, double Height, double MinWidth, double MinHeight, double MaxWidth, double MaxHeight);

public static class WindowSizing
{
    /// <summary>Pencere kenarlarıyla iş alanı arasında sistemin nefes alacağı pay.</summary>
    public const double DefaultMargin = 32d;

    /// <summary>
    /// Tercih edilen pencere ölçüsünü kullanılabilir alana sığdırır: pencere iş
    /// alanı üzerine taşmaz, kenarda payıyla durur, minimum da aynı kapsamla
    /// sınırlanır (min>max çalışma zamanı hatasının önü alınır). Geçerli ölçü
    /// gelmezse güvenli varsayılan üretilir.
    /// </summary>
    public static WindowBounds FitToWorkArea(
        double workAreaWidth,
        double workAreaHeight,
        double preferredWidth,
        double preferredHeight,
        double minWidth = 0d,
        double minHeight = 0d,
        double margin = DefaultMargin)
    {
        // Non-finite or non-positive preferred sizes fall back to 1180x700.
        var width = double.IsFinite(preferredWidth) && preferredWidth > 0 ? preferredWidth : 1180d;
        var height = double.IsFinite(preferredHeight) && preferredHeight > 0 ? preferredHeight : 700d;
        var rawMinWidth = double.IsFinite(minWidth) && minWidth > 0 ? minWidth : 0d;
        var rawMinHeight = double.IsFinite(minHeight) && minHeight > 0 ? minHeight : 0d;

        // With no usable work area, the preferred size is returned as is, with no upper bound. The
        // minimum is still kept at or below the size.
        if (!double.IsFinite(workAreaWidth) || workAreaWidth <= 0 || !double.IsFinite(workAreaHeight) || workAreaHeight <= 0)
        {
            return new WindowBounds(width, height, Math.Min(rawMinWidth, width), Math.Min(rawMinHeight, height), double.PositiveInfinity, double.PositiveInfinity);
        }

        // A NaN, infinite or negative margin falls back to the default of 32.
        var reserveMargin = double.IsFinite(margin) && margin >= 0 ? margin : DefaultMargin;
        // The margin is only kept off when the work area is larger than it. Otherwise the whole
        // area is used, so the max stays positive.
        var maxWidth = workAreaWidth > reserveMargin ? workAreaWidth - reserveMargin : workAreaWidth;
        var maxHeight = workAreaHeight > reserveMargin ? workAreaHeight - reserveMargin : workAreaHeight;

        var fittedWidth = Math.Min(width, maxWidth);
        var fittedHeight = Math.Min(height, maxHeight);
        // The minimum is capped to the fitted size so that min never exceeds the actual size or
        // the max. A window of 980 minimum on a 900 area gets 868.
        var fittedMinWidth = Math.Min(rawMinWidth, fittedWidth);
        var fittedMinHeight = Math.Min(rawMinHeight, fittedHeight);

        return new WindowBounds(fittedWidth, fittedHeight, fittedMinWidth, fittedMinHeight, maxWidth, maxHeight);
    }

    /// <summary>
    /// Minimum ölçüleri iş alanına sığdırır (Window.MinWidth/MinHeight önkoşulu).
    /// </summary>
    public static (double MinWidth, double MinHeight) ClampMinimum(double workAreaWidth, double workAreaHeight, double minWidth, double minHeight)
    {
        var width = double.IsFinite(minWidth) && minWidth > 0 ? minWidth : 0d;
        var height = double.IsFinite(minHeight) && minHeight > 0 ? minHeight : 0d;

        // With no usable work area, the minimum is returned unchanged after NaN and negative
        // values are cleaned.
        var maxMinWidth = double.IsFinite(workAreaWidth) && workAreaWidth > 0 ? Math.Min(width, workAreaWidth) : width;
        var maxMinHeight = double.IsFinite(workAreaHeight) && workAreaHeight > 0 ? Math.Min(height, workAreaHeight) : height;

        return (maxMinWidth, maxMinHeight);
    }
}

/// <summary>
/// Sipariş penceresinin ölçüleri: pencere tercih edilen/minimum ölçülerle
/// <see cref="WindowSizing"/> üzerinden iş alanına sığdırılır.
/// </summary>
public static class OrderDialogSizing
{
    /// <summary>Tercih edilen pencere genişliği.</summary>
    public const double PreferredWidth = 1160d;

    /// <summary>Tercih edilen pencere yüksekliği.</summary>
    public const double PreferredHeight = 740d;

    /// <summary>Minimum pencere genişliği.</summary>
    public const double MinWidth = 980d;

    /// <summary>Minimum pencere yüksekliği.</summary>
    public const double MinHeight = 640d;

    /// <summary>Sepet kolonunun geniş penceredeki genişliği.</summary>
    public const double CartWidth = 360d;

    /// <summary>
    /// Dar pencerede (NarrowWindowWidth altı) kullanılan sepet kolon genişliği.
    /// </summary>
    public const double NarrowCartWidth = 320d;

    /// <summary>
    /// Bu genişliğin altındaki pencerede sepet daraltılır.
    /// </summary>
    public const double NarrowWindowWidth = 1100d;

    /// <summary>
    /// Sipariş penceresini iş alanına sığdırır.
    /// </summary>
    public static WindowBounds Fit(double workAreaWidth, double workAreaHeight) =>
        WindowSizing.FitToWorkArea(workAreaWidth, workAreaHeight, PreferredWidth, PreferredHeight, MinWidth, MinHeight);

    /// <summary>
    /// Pencere genişliğine göre sepet genişliği; eşik <see cref="NarrowWindowWidth"/>.
    /// </summary>
    public static double CartWidthFor(double windowWidth) =>
        double.IsFinite(windowWidth) && windowWidth > 0 && windowWidth < NarrowWindowWidth ? NarrowCartWidth : CartWidth;
}

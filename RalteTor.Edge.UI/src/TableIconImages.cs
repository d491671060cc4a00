/*
 * Loads table icon PNGs from the application's pack resources and draws state-specific icon images
 * from them, caching every result in static dictionaries that are each guarded by their own lock.
 * KeyFor maps an icon kind or console model to a resource key, and Load turns that key into a
 * frozen bitmap; For, Member and ForWebIcon are thin wrappers over Load. ForState layers a tinted
 * ring, one of those bitmaps and a coloured corner badge holding a glyph from TableIconGeometries
 * into one frozen DrawingImage. Because every returned object is frozen, it can be shared across
 * bindings and threads.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Masa ikon kataloğu (WPF tarafı). Anahtar ve PNG dosya adları =
/// <see cref="TableIconCatalog"/> ile aynı. Dosyalar Assets/Tables altından
/// paket kaynağı olarak yüklenir.
/// </summary>
public static class TableIconImages
{
    /// <summary>
    /// Bitmaps keyed by resource key using the default case-sensitive comparer, unlike the two
    /// caches below; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = new();
    /// <summary>
    /// Brushes keyed by the normalised "#RRGGBB" string, so different inputs that resolve to the
    /// same RGB share one brush.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.SolidColorBrush> BrushCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Composed images, one per distinct combination of ForState inputs, kept for the life of the
    /// process.
    /// </summary>
    private static readonly Dictionary<string, System.Windows.Media.DrawingImage> StateImageCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For PlayStation the console model string is used as the key unchanged, so a model value X
    /// loads X.png; a null model falls back to "playstation", and any unlisted kind maps to
    /// "table".
    /// </summary>
    public static string KeyFor(TableIconKind kind, string? consoleModel) => kind switch
    {
        TableIconKind.Playstation => consoleModel ?? "playstation",
        TableIconKind.Pc => "pc",
        TableIconKind.Simulator => "simulator",
        TableIconKind.Billiards => "billiards",
        TableIconKind.Cafe => "cafe",
        TableIconKind.Vip => "vip",
        TableIconKind.ConsoleOther => "consoleother",
        _ => "table",
    };

    public static ImageSource For(TableIconKind kind, string? consoleModel)
        => Load(KeyFor(kind, consoleModel));

    public static ImageSource Member() => Load("member");

    /// <summary>
    /// Names accepted by TableIconCatalog.Contains are trimmed, lowercased and looked up under the
    /// web/ subfolder, so " Cafe " becomes "web/cafe"; otherwise null is returned so callers can
    /// fall back.
    /// </summary>
    public static ImageSource? ForWebIcon(string? icon)
        => TableIconCatalog.Contains(icon) ? Load("web/" + icon!.Trim().ToLowerInvariant()) : null;

    /// <summary>
    /// Renk anahtarını veya hex rengi fırçaya çevirir. Aynı RGB için belleğe alınan
    /// fırça tekil kalır.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush BrushForColor(string? colorKeyOrHex)
    {
        TableIconAppearance.TryParseRgb(colorKeyOrHex, out var r, out var g, out var b);
        // Uppercase two-digit hex normalises the colour, e.g. r=255, g=128, b=0 gives "#FF8000".
        var key = $"#{r:X2}{g:X2}{b:X2}";
        lock (BrushCache)
        {
            if (BrushCache.TryGetValue(key, out var cached))
                return cached;
            var brush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing before caching makes the shared brush immutable, so no caller can change a
            // colour that others also hold.
            brush.Freeze();
            BrushCache[key] = brush;
            return brush;
        }
    }

    /// <summary>
    /// Seçili/normal duruma göre ikon çizer: tonlu halka zemini, ikon ve sağ altta
    /// tip çipi. <paramref name="isMember"/> ise masa tipi yerine üyelik ikonu
    /// kullanılır. Önbelleklidir.
    /// </summary>
    public static ImageSource? ForState(
        TableIconKind kind,
        string? consoleModel,
        string? webIcon,
        bool isMember,
        TableIconVariant variant,
        string? colorKeyOrHex)
    {
        TableIconAppearance.TryParseRgb(colorKeyOrHex, out var r, out var g, out var b);
        var key = $"#{r:X2}{g:X2}{b:X2}";
        // The key includes every input; enums print as their names and null strings print as
        // empty, e.g. "Pc|||False|Selected|#FF8000".
        var cacheKey = $"{kind}|{consoleModel}|{webIcon}|{isMember}|{variant}|{key}";
        lock (StateImageCache)
        {
            if (StateImageCache.TryGetValue(cacheKey, out var cached))
                return cached;

            var inner = isMember ? Member() : null;
            // Precedence: member icon first, then a catalog web icon, then the icon for the table
            // kind.
            inner ??= ForWebIcon(webIcon) ?? For(kind, consoleModel);
            // Passing the normalised hex key gets the cached brush for this RGB from
            // BrushForColor.
            var tone = BrushForColor(key);

            var group = new System.Windows.Media.DrawingGroup();
            // A transparent 128×128 rectangle fixes the drawing's bounds to the full canvas. The
            // ring spans only 8–120 and the badge 82–122, so without it the image would shrink to
            // its content.
            var background = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 128, 128));
            background.Freeze();
            group.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Transparent, null, background));

            System.Windows.Point badgeCenter;
            System.Windows.Media.EllipseGeometry badgeGeometry;
            System.Windows.Media.Geometry dynamicGeometry;
            System.Windows.Rect dynamicBounds;
            System.Windows.Media.SolidColorBrush dynamicFill;

            // Selected draws a stronger fill (alpha 44) and a solid 4-wide ring of radius 56;
            // normal draws a faint fill (alpha 18) and a dashed 2.2-wide ring of radius 54.
            if (variant == TableIconVariant.Selected)
            {
                // Seçili masa: tonlu halo + belirgin tonlu halka.
                var halo = new System.Windows.Media.SolidColorBrush(Color.FromArgb(44, r, g, b));
                halo.Freeze();
                var pastelRing = new System.Windows.Media.SolidColorBrush(Color.FromArgb(210, r, g, b));
                pastelRing.Freeze();
                var ring = new System.Windows.Media.Pen(pastelRing, 4.0);
                ring.Freeze();
                var haloCircle = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(64, 64), 56, 56);
                haloCircle.Freeze();
                group.Children.Add(new System.Windows.Media.GeometryDrawing(halo, ring, haloCircle));
            }
            else
            {
                // Normal masa: yumuşak pastel ton zemini + kesikli halka.
                var pastelTint = new System.Windows.Media.SolidColorBrush(Color.FromArgb(18, r, g, b));
                pastelTint.Freeze();
                var ringColor = new System.Windows.Media.SolidColorBrush(Color.FromArgb(135, r, g, b));
                ringColor.Freeze();
                var ringPen = new System.Windows.Media.Pen(ringColor, 2.2) { DashStyle = new System.Windows.Media.DashStyle(new[] { 3.0, 2.0 }, 0) };
                ringPen.Freeze();
                var ringCircle = new System.Windows.Media.EllipseGeometry(new System.Windows.Point(64, 64), 54, 54);
                ringCircle.Freeze();
                group.Children.Add(new System.Windows.Media.GeometryDrawing(pastelTint, ringPen, ringCircle));
            }

            if (inner is not null)
            {
                // Both icon areas are centred on 64: 12+104/2 and 16+96/2.
                var target = variant == TableIconVariant.Selected
                    ? new System.Windows.Rect(12, 12, 104, 104)
                    : new System.Windows.Rect(16, 16, 96, 96);
                var picture = new System.Windows.Media.ImageDrawing(inner, target);
                picture.Freeze();
                group.Children.Add(picture);
            }

            // Sağ alttaki tip çipi ve içindeki tip geometrisi.
            badgeCenter = new System.Windows.Point(102, 102);
            // A badge of radius 20 at (102,102) spans 82–122, staying inside the canvas.
            badgeGeometry = new System.Windows.Media.EllipseGeometry(badgeCenter, 20, 20);
            badgeGeometry.Freeze();
            if (variant == TableIconVariant.Selected)
            {
                var badgeRing = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 2.0);
                badgeRing.Freeze();
                group.Children.Add(new System.Windows.Media.GeometryDrawing(tone, badgeRing, badgeGeometry));
            }
            else
            {
                var badgeDark = new System.Windows.Media.SolidColorBrush(Color.FromArgb(235, 18, 24, 38));
                badgeDark.Freeze();
                var badgeTone = new System.Windows.Media.Pen(tone, 2.2);
                badgeTone.Freeze();
                group.Children.Add(new System.Windows.Media.GeometryDrawing(badgeDark, badgeTone, badgeGeometry));
            }
            var tileGeometry = TableIconGeometries.For(kind, variant);
            // The transform is set on a copy, so the geometry returned by TableIconGeometries is
            // left untouched.
            dynamicGeometry = tileGeometry.CloneCurrentValue();
            dynamicBounds = tileGeometry.Bounds;
            // Empty or zero-size bounds would divide by zero below, so such geometry is drawn
            // untransformed.
            if (!dynamicBounds.IsEmpty && dynamicBounds.Width > 0 && dynamicBounds.Height > 0)
            {
                // Scale runs before translate, so the longest side becomes 20. Example: bounds
                // (0,0,40,20) give scale 0.5 and a scaled centre of (10,5), so tx=92 and ty=97;
                // the glyph then spans 92–112 by 97–107, centred on the badge.
                var scale = 20.0 / Math.Max(dynamicBounds.Width, dynamicBounds.Height);
                var tx = badgeCenter.X - (dynamicBounds.Left + dynamicBounds.Width / 2.0) * scale;
                var ty = badgeCenter.Y - (dynamicBounds.Top + dynamicBounds.Height / 2.0) * scale;
                var groupTransform = new System.Windows.Media.TransformGroup();
                groupTransform.Children.Add(new System.Windows.Media.ScaleTransform(scale, scale));
                groupTransform.Children.Add(new System.Windows.Media.TranslateTransform(tx, ty));
                groupTransform.Freeze();
                dynamicGeometry.Transform = groupTransform;
            }
            dynamicGeometry.Freeze();

            // A white glyph on a tone-filled badge when selected, and a tone glyph on a dark badge
            // otherwise, keeps the glyph in contrast with its badge.
            dynamicFill = variant == TableIconVariant.Selected
                ? System.Windows.Media.Brushes.White
                : tone;
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                dynamicFill,
                null,
                dynamicGeometry));

            group.Freeze();
            var image = new System.Windows.Media.DrawingImage(group);
            image.Freeze();
            // The image is stored only once it is fully built and frozen; building it inside the
            // lock means concurrent callers with the same key create it just once.
            StateImageCache[cacheKey] = image;
            return image;
        }
    }

    private static ImageSource Load(string key)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var image)) return image;
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // The resource is looked up in the RalteTor.Edge.UI assembly; a key with a "web/"
            // prefix resolves into that subfolder.
            bitmap.UriSource = new Uri("pack://application:,,,/RalteTor.Edge.UI;component/Assets/Tables/" + key + ".png", UriKind.Absolute);
            // OnLoad decodes the whole image at EndInit, so the frozen bitmap holds its pixels
            // instead of reading the resource later.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            Cache[key] = bitmap;
            return bitmap;
        }
    }
}

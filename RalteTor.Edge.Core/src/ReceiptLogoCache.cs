using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// The raster <see cref="EscPosEncoder"/> stamps at the top of a receipt, decoded once and kept.
///
/// <para>
/// Each paper width decodes at its own printable width, and the decoded logo is cached per
/// width so repeated receipts reuse it rather than rendering it again.
/// </para>
///
/// <para>
/// A failing decode leaves the printer fully functional — its receipts simply do not carry
/// the logo.
/// </para>
/// </summary>
public sealed class ReceiptLogoCache
{
    public ReceiptLogoCache(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// A failed decode is logged once per logo rather than once per receipt.
    /// </summary>
    private readonly ILogger? _logger;

    private readonly object _gate = new();
    private string? _dataUrl;
    private Dictionary<int, ReceiptLogo?> _byPaperDots = new();

    /// <returns>The logo, or <c>null</c> for no logo or one that cannot be printed.</returns>
    public ReceiptLogo? Get(string? dataUrl, int paperDots)
    {
        if (string.IsNullOrEmpty(dataUrl))
        {
            return null;
        }

        // One lock covers the cached URL and the dictionary, so a logo change and a lookup never
        // interleave.
        lock (_gate)
        {
            // A different data URL throws away every cached width, so only the current logo is
            // ever held.
            if (!string.Equals(_dataUrl, dataUrl, StringComparison.Ordinal))
            {
                _dataUrl = dataUrl;
                _byPaperDots = new Dictionary<int, ReceiptLogo?>();
            }

            // Failures are cached as null too, so a logo that cannot be printed is not decoded
            // again for that width.
            if (_byPaperDots.TryGetValue(paperDots, out var decoded))
            {
                return decoded;
            }

            // Only the first width tried for each logo logs, so one bad logo produces a single
            // warning.
            var firstForThisLogo = _byPaperDots.Count == 0;
            var (logo, failure) = Decode(dataUrl, paperDots);
            if (failure is not null && firstForThisLogo)
            {
                _logger?.LogWarning("Fiş logosu basılamıyor, fişler logosuz basılacak: {Reason}", failure);
            }

            _byPaperDots[paperDots] = logo;
            return logo;
        }
    }

    /// <returns>The logo plus, when there is none, why.</returns>
    private static (ReceiptLogo? Logo, string? Failure) Decode(string dataUrl, int paperDots)
    {
        if (!ReceiptLogoDataUrl.TryGetBytes(dataUrl, out var bytes))
        {
            return (null, "değer PNG/JPEG data URL'si değil");
        }

        // The header is checked before anything is decoded: this is what keeps an oversized
        // file out of Drawing.Bitmap's allocator.
        var problem = ReceiptLogoDataUrl.DimensionProblem(bytes);
        if (problem is not null)
        {
            return (null, "çözülmeden reddedildi: " + problem);
        }

        // Rendering needs GDI+. On other platforms the printer still works, just without the logo.
        if (!OperatingSystem.IsWindows())
        {
            return (null, "görüntü çözücü yalnız Windows'ta var");
        }

        try
        {
            return (ReceiptLogoRenderer.Render(bytes, paperDots), null);
        }
        catch (Exception exception) when (
            exception is ArgumentException // a malformed stream the Bitmap constructor rejects
            or ExternalException            // GDI+ refusing a codec it nominally supports
            or OutOfMemoryException
            or InvalidOperationException)
        {
            return (null, $"görüntü çözülemedi ({exception.GetType().Name}: {exception.Message})");
        }
    }
}

using System.Text;

namespace RalteTor.Edge.Core;

/// <summary>
/// Builds ESC/POS byte streams for thermal receipt printers.
/// </summary>
public static class EscPosEncoder
{
    private static readonly byte[] Init = { 0x1B, 0x40 };
    private static readonly byte[] AlignCenter = { 0x1B, 0x61, 0x01 };
    private static readonly byte[] AlignLeft = { 0x1B, 0x61, 0x00 };

    /// <summary>
    /// 4 line feeds + full cut.
    /// </summary>
    private static readonly byte[] FeedAndCut = { 0x0A, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x00 };

    /// <summary>
    /// Logo (if any), the content, then feed and cut.
    /// </summary>
    public static byte[] Plain(string content, ReceiptLogo? logo = null)
    {
        var bytes = new List<byte>();
        bytes.AddRange(Init);
        bytes.AddRange(Logo(logo));
        bytes.AddRange(Text(content));
        bytes.AddRange(FeedAndCut);
        return bytes.ToArray();
    }

    /// <summary>
    /// Header + centered QR + footer, <em>in that order</em>.
    ///
    /// <para>
    /// The top image lands between <see cref="Init"/> and the header text.
    /// </para>
    /// </summary>
    public static byte[] WithQr(QrReceipt receipt, ReceiptLogo? logo = null)
    {
        var bytes = new List<byte>();
        bytes.AddRange(Init);
        bytes.AddRange(Logo(logo));
        bytes.AddRange(Text(receipt.Header));
        bytes.AddRange(AlignCenter);
        // The QR raster is built 384 dots wide whatever the paper width is.
        bytes.AddRange(QrImage.EscPosRaster(receipt.QrPayload, QrImage.ThermalPaperDots));
        // A line feed ends the raster line before alignment goes back to left for the footer.
        bytes.Add(0x0A);
        bytes.AddRange(AlignLeft);
        bytes.AddRange(Text(receipt.Footer));
        bytes.AddRange(FeedAndCut);
        return bytes.ToArray();
    }

    /// <remarks>
    /// An imageless receipt gets no bytes here. Alignment is reset to left straight
    /// afterwards, so the text that follows does not depend on the logo.
    /// </remarks>
    private static byte[] Logo(ReceiptLogo? logo)
    {
        if (logo is null)
        {
            return Array.Empty<byte>();
        }

        var bytes = new List<byte>();
        bytes.AddRange(AlignCenter);
        bytes.AddRange(logo.EscPosRaster);
        bytes.Add(0x0A);
        bytes.AddRange(AlignLeft);
        return bytes.ToArray();
    }

    /// <summary>
    /// ASCII encoding turns every character left over after transliteration into '?'.
    /// </summary>
    private static byte[] Text(string content) => Encoding.ASCII.GetBytes(TurkishAscii.Transliterate(content));
}

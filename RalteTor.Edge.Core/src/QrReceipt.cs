namespace RalteTor.Edge.Core;

/// <summary>
/// A receipt that carries a QR code between its header and footer.
///
/// <para>
/// The ESC/POS path prints the header and footer as text and the QR as its own raster;
/// <see cref="PlainText"/> is the plain-text fallback, with the QR payload as a placeholder.
/// </para>
/// </summary>
public sealed record QrReceipt(string Header, string QrPayload, string Footer)
{
    public string QrPlaceholder => "[QR: " + QrPayload + "]";

    /// <summary>
    /// The header is followed directly by the placeholder with no line break added, so any
    /// separation must already be at the end of the header.
    /// </summary>
    public string PlainText => Header + QrPlaceholder + Environment.NewLine + Footer;
}

namespace RalteTor.Edge.Core;

/// <summary>
/// The cafe logo embedded in a rendered receipt: an ESC/POS command
/// payload the receipt printer replays verbatim.
/// </summary>
/// <param name="EscPosRaster">
/// A <c>GS v 0</c> raster payload, emitted in place of the
/// <see cref="Placeholder"/> atom.
/// </param>
public sealed record ReceiptLogo(byte[] EscPosRaster)
{
    /// <summary>
    /// The builder's logo atom; the composer matches it literally and emits
    /// the <see cref="EscPosRaster"/> bytes.
    /// </summary>
    public const string Placeholder = "[LOGO]";

    /// <summary>
    /// The logo's vertical cap in dots; a shorter source still prints at
    /// its natural height.
    /// </summary>
    public const int MaxHeightDots = 160;
}

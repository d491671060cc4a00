using QRCoder;

namespace RalteTor.Edge.Core;

/// <summary>
/// Renders any string as a QR code in several formats, all from one
/// QRCoder matrix so the formats cannot drift apart:
/// <list type="bullet">
///   <item><b>Module grid</b> (<see cref="Modules"/> / <see cref="Rows"/>).</item>
///   <item><b>PNG</b> (<see cref="Png"/>) — QF Web preview.</item>
///   <item><b>GS v 0 raster</b> (<see cref="EscPosRaster"/>) — physical
///         printing.</item>
/// </list>
/// Non-ASCII input is encoded as UTF-8 with ECI so Turkish text survives
/// end to end; versions are left to QRCoder's automatic selection.
/// </summary>
public static class QrImage
{
    /// <summary>ISO/IEC 18004 minimum quiet zone: 4 modules on every side.</summary>
    public const int QuietZoneModules = 4;

    /// <summary>Thermal printer head width: 384 dots.</summary>
    public const int ThermalPaperDots = 384;

    private const int MinDotsPerModule = 6; // readability floor
    private const int MaxDotsPerModule = 8; // larger QRs shrink instead of widening

    /// <summary>
    /// The QRCoder module matrix (quiet zone included) as a square grid, so
    /// every consumer — ASCII rows, raster — gets identical geometry.
    /// </summary>
    public static bool[,] Modules(string payload)
    {
        using var data = Encode(payload);
        var matrix = data.ModuleMatrix;
        // QRCoder's matrix already contains the quiet zone, so edge counts the border modules too.
        var edge = matrix.Count;
        var modules = new bool[edge, edge];
        for (var y = 0; y < edge; y++)
            for (var x = 0; x < edge; x++)
                modules[y, x] = matrix[y][x];

        return modules;
    }

    /// <summary>
    /// One string per module row (quiet zone included), <c>'1'</c> = black.
    /// </summary>
    public static string[] Rows(string payload)
    {
        var modules = Modules(payload);
        var edge = modules.GetLength(0);
        var rows = new string[edge];
        var chars = new char[edge];
        for (var y = 0; y < edge; y++)
        {
            for (var x = 0; x < edge; x++)
                chars[x] = modules[y, x] ? '1' : '0';
            rows[y] = new string(chars);
        }

        return rows;
    }

    /// <summary>PNG bytes for the QF Web preview.</summary>
    public static byte[] Png(string payload, int pixelsPerModule = 12)
    {
        using var data = Encode(payload);
        var png = new PngByteQRCode(data);
        return png.GetGraphic(pixelsPerModule, drawQuietZones: true);
    }

    /// <summary>
    /// <c>GS v 0</c> raster for physical printing: each module takes
    /// <c>min(maxDots / edge, 8)</c> dots (raised to <c>6</c> when that still
    /// fits within <paramref name="maxDots"/>), each row is padded to whole
    /// bytes, and modules are scaled nearest-neighbour.
    /// </summary>
    public static byte[] EscPosRaster(string payload, int maxDots = ThermalPaperDots)
    {
        var modules = Modules(payload);
        var edge = modules.GetLength(0);
        // Module size is the largest whole dot count that fits, capped at 8; e.g. a 33-module edge
        // on 384 dots gives 384/33 = 11, clamped to 8, so 264 dots.
        var dotsPerModule = Math.Clamp(maxDots / edge, 1, MaxDotsPerModule);
        // It is raised to the floor of 6 only when the QR still fits at that size; otherwise a
        // large edge keeps a smaller module down to 1, and past 384 modules even 1 dot overflows
        // maxDots.
        if (dotsPerModule < MinDotsPerModule && edge * MinDotsPerModule <= maxDots)
            dotsPerModule = MinDotsPerModule;

        var px = edge * dotsPerModule;
        // Rows are padded to whole bytes; e.g. 41 modules times 6 dots is 246 dots, which gives 31
        // bytes per row, with the last 2 bits left white.
        var bytesPerRow = (px + 7) / 8;
        var heightDots = px; // square QR scaled nxn
        // The 8 header bytes come first, then the bitmap; new arrays start zeroed, so only black
        // dots need setting.
        var payloadBytes = new byte[8 + bytesPerRow * heightDots];
        payloadBytes[0] = 0x1D;                            // GS
        payloadBytes[1] = (byte)'v';
        payloadBytes[2] = (byte)'0';
        payloadBytes[3] = 0;                               // m = normal mode
        // Width is sent as bytes per row and height as dots, each split little-endian into low and
        // high bytes.
        payloadBytes[4] = (byte)(bytesPerRow & 0xFF);      // xL
        payloadBytes[5] = (byte)((bytesPerRow >> 8) & 0xFF);
        payloadBytes[6] = (byte)(heightDots & 0xFF);       // yL
        payloadBytes[7] = (byte)((heightDots >> 8) & 0xFF);

        for (int y = 0; y < heightDots; y++)
        {
            var moduleY = y / dotsPerModule;
            var rowOffset = 8 + y * bytesPerRow;
            for (int x = 0; x < px; x++)
            {
                if (!modules[moduleY, x / dotsPerModule]) continue;
                // The most significant bit is the leftmost dot in each byte, so dot x is bit 7 -
                // (x mod 8) of byte x/8.
                payloadBytes[rowOffset + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            }
        }

        return payloadBytes;
    }

    private static QRCodeData Encode(string payload)
    {
        // Empty input is rejected before QRCoder is called, and this covers every output format.
        if (string.IsNullOrEmpty(payload))
            throw new ArgumentException("QR içeriği boş olamaz.", nameof(payload));

        using var generator = new QRCodeGenerator();
        return IsAscii(payload)
            ? generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M)
            // EncodeUTF8 + ECI, so Turkish device names survive the scan.
            : generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M, forceUtf8: true, eciMode: QRCodeGenerator.EciMode.Utf8);
    }

    /// <summary>
    /// UTF-8 byte count equals char count only when every char is ASCII, so any Turkish letter
    /// switches to UTF-8 with ECI.
    /// </summary>
    private static bool IsAscii(string text) =>
        System.Text.Encoding.UTF8.GetByteCount(text) == text.Length;
}

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalteTor.Edge.Shared;
using WinForms = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;

namespace RalteTor.Edge.Core;

/// <summary>
/// The PNG/JPEG the seller uploaded, reduced to what a thermal head burns: a 1-bit raster
/// small enough to sit at the top of a receipt.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ReceiptLogoRenderer
{
    /// <summary>Tallest logo, in dots, that is printed at the top of a receipt.</summary>
    private const double MaxHeightDots = ReceiptLogo.MaxHeightDots;

    /// <summary>
    /// Scales the image down to the paper's printable width and <see cref="MaxHeightDots"/>
    /// (never up), flattens it onto white and dithers it into an ESC/POS raster.
    /// </summary>
    public static ReceiptLogo Render(byte[] imageBytes, int paperDots)
    {
        // The header check runs before any Bitmap is built, so an oversized image is rejected
        // without being decoded.
        var problem = ReceiptLogoDataUrl.DimensionProblem(imageBytes);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(imageBytes));
        }

        using var stream = new MemoryStream(imageBytes, writable: false);
        using var source = new WinForms::Bitmap(stream);
        // The scale is capped at 1, so a logo is only ever shrunk. Example: a 1000×400 image on
        // 576 dots gives min(0.576, 0.4) = 0.4, which is 400×160.
        var scale = Math.Min(1d, Math.Min((double)paperDots / source.Width, MaxHeightDots / source.Height));
        // Rounding can reach zero for a very thin image, and the clamp keeps at least one dot in
        // each direction.
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        using var canvas = new WinForms::Bitmap(width, height, Imaging.PixelFormat.Format32bppArgb);
        using var attributes = new Imaging.ImageAttributes();
        // Flipped tiling stops bicubic sampling from pulling transparent or black edge pixels into
        // the border of the scaled image.
        attributes.SetWrapMode(Drawing2D.WrapMode.TileFlipXY);
        using (var graphics = WinForms::Graphics.FromImage(canvas))
        {
            // A transparent logo is drawn onto white, so its transparent areas come out as paper
            // rather than ink.
            graphics.Clear(WinForms::Color.White);
            graphics.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
            graphics.DrawImage(source, new WinForms::Rectangle(0, 0, width, height), 0, 0, source.Width, source.Height, WinForms::GraphicsUnit.Pixel, attributes);
        }

        return new ReceiptLogo(Raster(Luminance(canvas), width, height));
    }

    /// <summary>
    /// 0.299·R + 0.587·G + 0.114·B — the BT.601 luma.
    /// </summary>
    private static float[] Luminance(WinForms::Bitmap canvas)
    {
        var area = new WinForms::Rectangle(0, 0, canvas.Width, canvas.Height);
        var locked = canvas.LockBits(area, Imaging.ImageLockMode.ReadOnly, Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Rows are Stride bytes apart, and Stride can exceed Width×4, so the whole buffer is
            // copied and each row is indexed by Stride.
            var bgra = new byte[locked.Stride * canvas.Height];
            Marshal.Copy(locked.Scan0, bgra, 0, bgra.Length);
            var luma = new float[canvas.Width * canvas.Height];
            for (var y = 0; y < canvas.Height; y++)
            {
                for (var x = 0; x < canvas.Width; x++)
                {
                    var i = y * locked.Stride + x * 4;
                    // The pixels are in BGRA order, so blue is at i, green at i+1 and red at i+2.
                    // White maps to 255.
                    luma[y * canvas.Width + x] = 0.114f * bgra[i] + 0.587f * bgra[i + 1] + 0.299f * bgra[i + 2];
                }
            }

            return luma;
        }
        finally
        {
            canvas.UnlockBits(locked);
        }
    }

    /// <summary>
    /// Floyd–Steinberg. The seller's logo is a stack of flat fills and sharp text; ordered
    /// dithering turns its straight edges into a crosshatch, while error diffusion keeps
    /// them straight and carries the fill through as average grey.
    /// </summary>
    private static byte[] Raster(float[] luminance, int width, int height)
    {
        // Each row is padded up to whole bytes. Example: 577 dots need 73 bytes.
        var bytesPerRow = (width + 7) / 8;
        var raster = new byte[8 + bytesPerRow * height];
        raster[0] = 0x1d; // GS
        raster[1] = 0x76; // v
        raster[2] = 0x30; // 0
        raster[3] = 0; // m — no scaling
        // The width in bytes and the height in dots are written little-endian, low byte first.
        raster[4] = (byte)bytesPerRow;
        raster[5] = (byte)(bytesPerRow >> 8);
        raster[6] = (byte)height;
        raster[7] = (byte)(height >> 8);

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                var v = luminance[index];
                var inked = v < BinaryThreshold;
                // The error is how far the value was from the ink or paper level it was rounded
                // to. This array is the one the caller passed in, and it is changed in place.
                var error = v - (inked ? 0f : WhiteLevel);
                if (inked)
                {
                    // The most significant bit is the leftmost dot, so x=0 sets 0x80 and x=7 sets
                    // 0x01.
                    raster[8 + y * bytesPerRow + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }

                // The weights 7+3+5+1 add up to 16, so all of the error is passed on to pixels
                // that have not been visited yet.
                Spread(luminance, width, height, x + 1, y, error * 7 / 16);
                Spread(luminance, width, height, x - 1, y + 1, error * 3 / 16);
                Spread(luminance, width, height, x, y + 1, error * 5 / 16);
                Spread(luminance, width, height, x + 1, y + 1, error / 16);
            }
        }

        return raster;
    }

    private static void Spread(float[] luminance, int width, int height, int x, int y, float error)
    {
        // Only forward neighbours ever receive error, so y is never negative and no check is
        // needed for it. Error that falls past an edge is dropped.
        if (x < 0 || x >= width || y >= height)
        {
            return;
        }

        luminance[y * width + x] += error;
    }

    private const float BinaryThreshold = 128;

    /// <summary>Where <see cref="Luminance"/> puts pure white.</summary>
    private const float WhiteLevel = 255;
}

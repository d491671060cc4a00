/*
 * Checks an uploaded image's bytes, decodes them, and re-encodes the image within a policy's
 * long-edge and byte limits. Normalize rejects empty or oversized input, unknown formats and
 * oversized header dimensions before any decoding. Decode then loads the frame, checks it against
 * the header and applies JPEG orientation, and Encode redraws it at a given size and format. Each
 * time a result is too large, a PNG is first switched to JPEG at the same scale; after that, the
 * scale shrinks by 0.8 per attempt. If none of the seven encodes fits, the method throws.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

[SupportedOSPlatform("windows")]
public static class SupportImageNormalizer
{
    /// <summary>
    /// Kept as a long so that it matches the EncoderParameter(Encoder, long) constructor used for
    /// JPEG quality.
    /// </summary>
    public const long JpegQuality = 85;
    /// <summary>
    /// EXIF Orientation tag id, read only for JPEG input.
    /// </summary>
    private const int OrientationTag = 0x0112;
    private const double ShrinkStep = 0.8;
    /// <summary>
    /// Attempts 0 to 6 give seven encodes in all. A PNG spends one attempt on the format switch, so
    /// its smallest scale is the start scale times 0.8^5, about 0.33.
    /// </summary>
    private const int MaxShrinkSteps = 6;

    public static PreparedSupportImage Normalize(byte[] source, SupportAttachmentsDto policy)
    {
        // Both checks run on the raw length, so oversized input never reaches the decoder.
        if (source.Length == 0)
            throw new InvalidOperationException(SupportAttachmentCatalog.Unreadable);
        if (source.Length > SupportAttachmentCatalog.MaxSourceBytes)
            throw new InvalidOperationException(SupportAttachmentCatalog.SourceTooLarge);

        var format = SupportAttachmentCatalog.DetectFormat(source)
            ?? throw new InvalidOperationException(SupportAttachmentCatalog.InvalidType);
        // The dimensions come from the header without decoding, and non-positive values are
        // rejected.
        if (!ReceiptLogoDataUrl.TryReadDimensions(source, out var headerWidth, out var headerHeight)
            || headerWidth <= 0 || headerHeight <= 0)
            throw new InvalidOperationException(SupportAttachmentCatalog.Unreadable);
        // The area is multiplied as a long, so 50000 x 50000 cannot overflow int before it is
        // compared.
        if (Math.Max(headerWidth, headerHeight) > SupportAttachmentCatalog.MaxSourceEdge
            || (long)headerWidth * headerHeight > SupportAttachmentCatalog.MaxSourcePixels)
            throw new InvalidOperationException(SupportAttachmentCatalog.DimensionsTooLarge);

        using var input = new MemoryStream(source, writable: false);
        // Only JPEG gets orientation applied. A 90° rotation swaps width and height, which is why
        // the scale below uses the decoded image.
        using var image = Decode(input, headerWidth, headerHeight, applyOrientation: format == SupportAttachmentCatalog.FormatJpeg);

        // The scale is capped at 1.0, so images are never enlarged. For example, a long edge of
        // 1600 on a 4000x3000 image gives 0.4, which is 1600x1200.
        var scale = Math.Min(1.0, (double)policy.MaxLongEdge / Math.Max(image.Width, image.Height));
        var outputFormat = format;
        for (var attempt = 0; attempt <= MaxShrinkSteps; attempt++)
        {
            // The floor of 1 keeps each side at least one pixel after repeated shrinking.
            var width = Math.Max(1, (int)Math.Round(image.Width * scale));
            var height = Math.Max(1, (int)Math.Round(image.Height * scale));
            var bytes = Encode(image, width, height, outputFormat);
            if (bytes.Length <= policy.MaxBytes)
            {
                return new PreparedSupportImage(
                    Format: outputFormat,
                    Width: width,
                    Height: height,
                    SizeBytes: bytes.Length,
                    DataBase64: Convert.ToBase64String(bytes));
            }
            // Switching a PNG to JPEG keeps the same scale, so the JPEG is tried at full
            // resolution before any shrinking.
            if (outputFormat == SupportAttachmentCatalog.FormatPng)
                outputFormat = SupportAttachmentCatalog.FormatJpeg;
            else
                scale *= ShrinkStep;
        }

        throw new InvalidOperationException(SupportAttachmentCatalog.TooLarge(policy));
    }

    static Image Decode(MemoryStream stream, int headerWidth, int headerHeight, bool applyOrientation)
    {
        Image? image = null;
        try
        {
            image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
            // Require the decoded frame to match the dimensions read from the header.
            if (image.Width != headerWidth || image.Height != headerHeight)
                throw new InvalidOperationException(SupportAttachmentCatalog.Unreadable);

            // The header check above compares unrotated dimensions, so it must run before
            // RotateFlip.
            var rotation = applyOrientation ? RotationOf(image) : RotateFlipType.RotateNoneFlipNone;
            if (rotation != RotateFlipType.RotateNoneFlipNone)
                image.RotateFlip(rotation);
            return image;
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException or InvalidOperationException)
        {
            // The partially built image is not returned, so it is disposed here before the failure
            // is rethrown with the unreadable message.
            image?.Dispose();
            throw new InvalidOperationException(SupportAttachmentCatalog.Unreadable);
        }
    }

    static RotateFlipType RotationOf(Image image)
    {
        if (Array.IndexOf(image.PropertyIdList, OrientationTag) < 0)
            return RotateFlipType.RotateNoneFlipNone;
        var raw = image.GetPropertyItem(OrientationTag)?.Value;
        // A value shorter than two bytes counts as 1, the no-transform orientation, as do values
        // outside 2 to 8.
        var orientation = raw is { Length: >= 2 } ? BitConverter.ToUInt16(raw, 0) : (ushort)1;
        return orientation switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
    }

    static byte[] Encode(Image source, int width, int height, string format)
    {
        var png = format == SupportAttachmentCatalog.FormatPng;
        // The PNG canvas keeps alpha. The JPEG canvas has no alpha channel, and the white clear
        // below fills any transparent areas.
        using var canvas = new Bitmap(width, height, png ? System.Drawing.Imaging.PixelFormat.Format32bppArgb : System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        // Mirrored wrapping lets bicubic sampling past the source edges reuse edge pixels, rather
        // than blending in the background at the borders.
        attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.Clear(png ? Color.Transparent : Color.White);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
        }

        using var output = new MemoryStream();
        if (png)
        {
            canvas.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        }
        else
        {
            var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(codec => codec.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality);
            canvas.Save(output, encoder, parameters);
        }
        return output.ToArray();
    }
}

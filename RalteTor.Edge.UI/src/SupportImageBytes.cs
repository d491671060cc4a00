/*
 * Converts between image bytes and WPF bitmaps: it encodes a bitmap as PNG, reads an image file
 * from disk, and decodes bytes into a frozen bitmap, optionally scaled down by width. Reading and
 * decoding return null instead of throwing for the exception types they catch.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace RalteTor.Edge.UI;

static class SupportImageBytes
{
  public static byte[] EncodePng(BitmapSource source)
  {
    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(source));
    using var stream = new MemoryStream();
    encoder.Save(stream);
    return stream.ToArray();
  }

  public static byte[]? ReadImageFile(string path)
  {
    try
    {
      var info = new FileInfo(path);
      // A missing file, or one larger than MaxSourceBytes, gives null, and the size is checked
      // before reading so an oversized file is never loaded into memory.
      return info.Exists && info.Length <= RalteTor.Edge.Shared.SupportAttachmentCatalog.MaxSourceBytes ? File.ReadAllBytes(path) : null;
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
    {
      return null;
    }
  }

  public static BitmapSource? Decode(byte[] bytes, int? decodeWidth = null)
  {
    try
    {
      using var stream = new MemoryStream(bytes, false);
      var image = new BitmapImage();
      image.BeginInit();
      // OnLoad makes the decoder read the whole stream during EndInit, so the stream can be
      // disposed when the using ends.
      image.CacheOption = BitmapCacheOption.OnLoad;
      image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
      // When only the width is set, WPF scales the height to keep the aspect ratio.
      if (decodeWidth is { } width)
        image.DecodePixelWidth = width;
      image.StreamSource = stream;
      image.EndInit();
      // Freezing makes the bitmap read-only, so other threads can use it.
      image.Freeze();
      return image;
    }
    catch (Exception exception) when (exception is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException or IOException or COMException)
    {
      return null;
    }
  }
}

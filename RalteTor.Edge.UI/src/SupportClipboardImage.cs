using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

static class SupportClipboardImage
{
  const string PngFormat = "PNG";

  /// <summary>True if the clipboard holds something that could be an attachment: an image or image files. Text copies are rejected without reading anything.</summary>
  public static bool ContainsImage()
  {
    try
    {
      // Text on the clipboard rules out an attachment even if image formats are present too.
      if (Clipboard.ContainsText())
        return false;
      return Clipboard.ContainsData(PngFormat) || Clipboard.ContainsImage() || Clipboard.ContainsFileDropList();
    }
    catch (Exception exception) when (exception is COMException or ExternalException)
    {
      return false;
    }
  }

  /// <summary>
  /// Reads the clipboard's PNG data first, then a list of copied files, and only then the bitmap image.
  /// </summary>
  public static (byte[]? Png, BitmapSource? Image, IReadOnlyList<string> Files) Read()
  {
    try
    {
      // Raw PNG data is preferred because it keeps transparency that the bitmap path can lose.
      if (Clipboard.GetData(PngFormat) is MemoryStream png)
        return (png.ToArray(), null, []);
      // Files are taken before the bitmap, so copied files are not replaced by an icon or
      // thumbnail.
      if (Clipboard.ContainsFileDropList())
        return (null, null, Clipboard.GetFileDropList().Cast<string>().ToList());
      BitmapSource? image = Clipboard.GetImage();
      if (image != null)
      {
        image.Freeze();
        return (null, image, []);
      }

      return (null, null, []);
    }
    catch (Exception exception) when (exception is COMException or ExternalException)
    {
      return (null, null, []);
    }
  }

  public static IReadOnlyList<byte[]> Images((byte[]? Png, BitmapSource? Image, IReadOnlyList<string> Files) clipboard, int maxCount)
  {
    // With no room for attachments nothing is read or encoded.
    if (maxCount <= 0)
      return [];
    if (clipboard.Png is { } png)
      return [png];
    if (clipboard.Image is { } image)
      return [SupportImageBytes.EncodePng(image)];
    // Files that are missing, too large, unreadable or not a recognized format are dropped
    // silently; only the first maxCount kept files are returned.
    return clipboard.Files.Select(SupportImageBytes.ReadImageFile).Where(bytes => bytes != null && SupportAttachmentCatalog.DetectFormat(bytes) != null).Select(bytes => bytes!).Take(maxCount).ToList();
  }
}

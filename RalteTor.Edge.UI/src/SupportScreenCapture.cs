/*
 * Renders a window or element into a frozen bitmap at its device pixel size. CaptureWindow passes
 * the window's DPI to RenderMasked. RenderMasked stops every PasswordBox in the visual tree from
 * showing its value, refreshes the layout, and draws through Render. It then reveals those same
 * boxes again in a finally block, even if rendering throws.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

static class SupportScreenCapture
{
  public static BitmapSource? CaptureWindow(Window window)
  {
    // A window with no laid-out size gives null instead of a one-pixel bitmap.
    if (window.ActualWidth < 1 || window.ActualHeight < 1)
      return null;
    return RenderMasked(window, VisualTreeHelper.GetDpi(window));
  }

  /// <summary>
  /// Any password box that currently shows its value in plain text is hidden
  /// just for this render, then restored, so the captured image never holds it.
  /// </summary>
  public static BitmapSource RenderMasked(FrameworkElement root, DpiScale dpi)
  {
    // The boxes are collected into a list before any change, so exactly this set is revealed again
    // later.
    List<PasswordBox> revealed = [.. RevealedPasswordBoxes(root)];
    foreach (PasswordBox passwordBox in revealed)
      passwordBox.SetCurrentValue(PasswordBox.IsPasswordRevealedProperty, false);
    try
    {
      // Layout is refreshed first so that the masked state shows in the render.
      root.UpdateLayout();
      return Render(root, dpi);
    }
    finally
    {
      foreach (PasswordBox passwordBox in revealed)
        passwordBox.SetCurrentValue(PasswordBox.IsPasswordRevealedProperty, true);
    }
  }

  static IEnumerable<PasswordBox> RevealedPasswordBoxes(DependencyObject parent)
  {
    // The walk is depth-first and also searches inside a matching box.
    for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
    {
      DependencyObject child = VisualTreeHelper.GetChild(parent, index);
      if (child is PasswordBox { IsPasswordRevealed: true } passwordBox)
        yield return passwordBox;
      foreach (PasswordBox descendant in RevealedPasswordBoxes(child))
        yield return descendant;
    }
  }

  public static BitmapSource Render(FrameworkElement root, DpiScale dpi)
  {
    double width = root.ActualWidth;
    double height = root.ActualHeight;
    // For example, 800 DIPs at a 1.5 scale gives 1200 pixels, and Max keeps each side at least one
    // pixel.
    var pixelWidth = Math.Max(1, (int)Math.Round(width * dpi.DpiScaleX));
    var pixelHeight = Math.Max(1, (int)Math.Round(height * dpi.DpiScaleY));
    var visual = new DrawingVisual();
    using (DrawingContext context = visual.RenderOpen())
    {
      // A VisualBrush with a viewbox at the origin draws root in its own coordinates, so its
      // position inside its parent does not shift the image.
      var brush = new VisualBrush(root) { Viewbox = new Rect(0, 0, width, height), ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
      context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
    }

    // Setting the DPI to 96 times the scale makes the bitmap measure width by height in DIPs, so
    // the drawing fills every pixel.
    var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
    bitmap.Render(visual);
    bitmap.Freeze();
    return bitmap;
  }
}

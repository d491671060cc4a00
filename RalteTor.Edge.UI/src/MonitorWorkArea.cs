using System.Windows;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace RalteTor.Edge.UI;

/// <summary>The work area (screen less the taskbar), in WPF units, of the monitor a window stands on.</summary>
internal static class MonitorWorkArea
{
    /// <summary>
    /// Uses the owner's monitor, else the window's own; before either has a handle, the primary
    /// monitor's work area.
    /// </summary>
    public static Rect GetForWindow(Window? owner, Window? window = null)
    {
        foreach (var w in new[] { owner, window })
        {
            if (w == null) continue;
            var handle = new WindowInteropHelper(w).Handle;
            if (handle == IntPtr.Zero) continue;
            var area = WinForms.Screen.FromHandle(handle).WorkingArea;
            var toDip = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
            var topLeft = toDip.Transform(new Point(area.Left, area.Top));
            var bottomRight = toDip.Transform(new Point(area.Right, area.Bottom));
            return new Rect(topLeft, bottomRight);
        }
        return SystemParameters.WorkArea;
    }
}

/// <summary>Keeps a window inside the work area of its monitor.</summary>
internal static class WindowSizingHelper
{
    /// <summary>
    /// Caps the window's size at the work area now (primary monitor) and again once it is shown
    /// on its own monitor; a window larger than the area is shrunk to it and centred there.
    /// </summary>
    public static void FitToWorkArea(Window window)
    {
        Fit(window, SystemParameters.WorkArea, recentre: false);
        window.SourceInitialized += (_, _) => Fit(window, MonitorWorkArea.GetForWindow(window.Owner, window), recentre: false);
        window.Loaded += (_, _) => Fit(window, MonitorWorkArea.GetForWindow(window.Owner, window), recentre: true);
    }

    private static void Fit(Window window, Rect area, bool recentre)
    {
        if (area.Width <= 0 || area.Height <= 0) return;
        window.MaxWidth = Math.Min(window.MaxWidth, area.Width);
        window.MaxHeight = Math.Min(window.MaxHeight, area.Height);
        if (window.MinWidth > area.Width) window.MinWidth = area.Width;
        if (window.MinHeight > area.Height) window.MinHeight = area.Height;
        var tooBig = false;
        if (!double.IsNaN(window.Width) && window.Width > area.Width) { window.Width = area.Width; tooBig = true; }
        if (!double.IsNaN(window.Height) && window.Height > area.Height) { window.Height = area.Height; tooBig = true; }
        if (!recentre || window.WindowState != WindowState.Normal) return;
        if (tooBig || window.Left < area.Left || window.Top < area.Top
            || window.Left + window.ActualWidth > area.Right || window.Top + window.ActualHeight > area.Bottom)
        {
            window.Left = area.Left + Math.Max(0, (area.Width - window.ActualWidth) / 2);
            window.Top = area.Top + Math.Max(0, (area.Height - window.ActualHeight) / 2);
        }
    }
}

using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Printing;


namespace RalteTor.Edge.UI;

// A4, WPF birimlerinde (96 dpi) ≈ 793,7 × 1122,5.
internal static class A4Printing
{
    public static readonly Size PageSize = new(793.7, 1122.5);

    // Kurulu yazıcı yeterince geniş bir kağıt boyutu sunuyor mu?
    public static bool CanPrintA4(PrintDialog dialog)
    {
        try
        {
            ReadOnlyCollection<PageMediaSize>? sizes =
                dialog.PrintQueue.GetPrintCapabilities().PageMediaSizeCapability;
            if (sizes is { Count: > 0 })
            {
                // Any offered size at least 600 units wide counts, so a wider sheet also passes;
                // A4 itself is 793.7 wide.
                return sizes.Any(s => s.Width >= 600);
            }
        }
        catch
        {
            // Sorgulanamayan yazıcılarda yazdırılabilir alanın genişliğine bakılır.
        }

        // Reached when the capability query throws or returns a null or empty list. The printable
        // width is then tested against the same 600 threshold.
        return dialog.PrintableAreaWidth >= 600;
    }

    // A4'ü tercih et; en iyi çaba — hata yutulur, sessiz kalınır.
    public static void TryPreferA4(PrintDialog dialog)
    {
        try
        {
            // If the queue rejects the size, the exception is swallowed and the ticket keeps its
            // previous page size.
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        }
        catch
        {
        }
    }
}

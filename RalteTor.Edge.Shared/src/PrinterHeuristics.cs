using System.Text.RegularExpressions;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Tells receipt/label printers apart from ordinary document printers and
/// from print targets that are not physical devices.
/// </summary>
public static class PrinterHeuristics
{
    /// <summary>Device/driver names that occur on receipt printers.</summary>
    static readonly string[] ReceiptHints =
    [
        "POS-58", "POS-80", "POS58", "POS80", "XP-",
        "Xprinter", "EPSON TM", "TM-T", "TM-m", "RONGTA",
        "Generic / Text Only", "thermal", "termal"
    ];

    /// <summary>A print target that is not a physical device at all.</summary>
    static readonly string[] VirtualHints =
    [
        "Microsoft Print to PDF", "Microsoft XPS Document Writer", "OneNote",
        "Fax", "Send To", "Adobe PDF", "PDFCreator", "AnyDesk", "RustDesk",
        "TeamViewer", "Remote Desktop Easy Print", "(redirected"
    ];

    /// <summary>Ports that don't point at a printer.</summary>
    static readonly string[] VirtualPorts = ["PORTPROMPT:", "nul:", "FILE:", "XPSPort:", "SHRFAX:"];

    /// <summary>
    /// The lookarounds reject digits on either side, so "POS-58" and "58mm" match but "580" or
    /// "1580" do not.
    /// </summary>
    static readonly Regex NarrowRoll = new(@"(?<!\d)58(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// Same digit-boundary rule as the narrow roll, so "80" inside "8080" or "T801" is not taken as
    /// a width.
    /// </summary>
    static readonly Regex WideRoll = new(@"(?<!\d)80(?!\d)", RegexOptions.Compiled);

    /// <summary>True when the device or its driver name matches a known receipt
    /// printer hint. A guess, never authoritative.</summary>
    public static bool LooksLikeReceiptPrinter(string? name, string? driver)
        => ReceiptHints.Any(hint => Contains(name, hint) || Contains(driver, hint));

    /// <summary>True when the queue prints to something other than a device.</summary>
    public static bool IsVirtual(string? name, string? driver, string? port)
        => VirtualHints.Any(hint => Contains(name, hint) || Contains(driver, hint))
           || VirtualPorts.Any(virtualPort => string.Equals(port?.Trim(), virtualPort, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A real queue that is not suggested as a receipt printer.
    /// </summary>
    public static bool NeedsReceiptWarning(PrinterQueueView queue)
        => !queue.Virtual && !queue.Suggested;

    /// <summary>
    /// Returns null when no queue is suggested, physical and ready at once; it never falls back to
    /// a merely suggested queue.
    /// </summary>
    public static PrinterQueueView? PickFirstReceiptPrinter(IEnumerable<PrinterQueueView> queues)
        => queues.FirstOrDefault(q => q.Suggested && !q.Virtual && q.Ready);

    /// <summary>58 or 80. Unknown defaults to 80.</summary>
    public static int GuessWidthMm(string? name, string? driver)
    {
        // Name and driver are joined with a space so a number at the end of one cannot run into
        // the start of the other.
        var joined = $"{name} {driver}";
        // Narrow is tested first, so a name holding both 58 and 80 counts as 58; anything without
        // a standalone 58 yields 80.
        return NarrowRoll.IsMatch(joined) ? PrinterPaper.Narrow : WideRoll.IsMatch(joined) ? PrinterPaper.Wide : PrinterPaper.Wide;
    }

    /// <summary>
    /// Null text never matches; the comparison ignores case, so "Thermal" and "THERMAL" both hit
    /// the "thermal" hint.
    /// </summary>
    static bool Contains(string? text, string hint)
        => text?.Contains(hint, StringComparison.OrdinalIgnoreCase) is true;
}

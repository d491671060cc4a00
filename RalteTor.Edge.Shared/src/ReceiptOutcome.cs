namespace RalteTor.Edge.Shared;

/// <summary>Reply of a receipt print request.</summary>
public sealed record ReceiptPrintReply(
    string? Path = null,
    string? Content = null,
    bool Printed = false,
    string? Warning = null,
    string? Error = null);

/// <summary>
/// What a receipt print actually did.
/// </summary>
public sealed record ReceiptOutcome(ReceiptOutcomeKind Kind, string Detail)
{
    /// <summary>True only when the paper actually came out.</summary>
    public bool Printed => Kind == ReceiptOutcomeKind.Printed;

    /// <summary>True when the printer itself needs attention: it is not
    /// configured, or it did not print.</summary>
    public bool NeedsPrinterAttention =>
        Kind is ReceiptOutcomeKind.NotConfigured or ReceiptOutcomeKind.PrinterFailed;

    /// <summary>What to show when a receipt did not come out.</summary>
    public string ProblemText => Kind switch
    {
        ReceiptOutcomeKind.NotConfigured => "Yazıcı ayarlı değil. Fiş kağıda basılmadı.",
        _ => Detail,
    };

    /// <summary>The suffix for a print status line.</summary>
    public string StatusNote => Kind switch
    {
        ReceiptOutcomeKind.Printed => " · fiş yazdırıldı",
        ReceiptOutcomeKind.NotConfigured => " · yazıcı ayarlı değil, fiş kağıda basılmadı",
        ReceiptOutcomeKind.PrinterFailed => " · fiş BASILAMADI (yazıcıya ulaşılamadı)",
        ReceiptOutcomeKind.Refused => " · fiş basılmadı (" + Detail + ")",
        _ => " · fiş BASILAMADI (bağlantı)",
    };
}

/// <summary>
/// Printed is the only kind for which ReceiptOutcome.Printed is true. NotConfigured and
/// PrinterFailed mean the printer needs attention; Refused and ReceiverUnreachable do not.
/// ReceiverUnreachable, and any value added later, falls to the connection message in StatusNote.
/// </summary>
public enum ReceiptOutcomeKind
{
    /// <summary>The receiver printed the receipt.</summary>
    Printed,

    /// <summary>The receiver is up but has no printer configured.</summary>
    NotConfigured,

    /// <summary>There <i>is</i> a printer, and it did not print.</summary>
    PrinterFailed,

    /// <summary>The receiver itself refused the request.</summary>
    Refused,

    /// <summary>The receiver could not be reached at all.</summary>
    ReceiverUnreachable,

    // Other names the callers use for the same kinds.
    Unreachable = ReceiverUnreachable, CouldNotReach = ReceiverUnreachable,
    NeedsPrinterSetup = NotConfigured, NoPrinter = NotConfigured, Unconfigured = NotConfigured,
    FailedToPrint = PrinterFailed, PrintFailed = PrinterFailed, Problem = PrinterFailed,
}

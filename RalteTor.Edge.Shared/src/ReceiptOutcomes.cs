namespace RalteTor.Edge.Shared;

using System;

/// <summary>
/// The receipt button's visible composition — pure, so every surface (the floor charge modal, the
/// reservations menu, and the compact report of an account's latest receipt) shows identical rules
/// without duplicating them again.
/// </summary>
public static class ReceiptOutcomes
{
    /// <summary>The kasa's local no-printer-configured mode — not an error.</summary>
    public const string NotConfiguredText = "Yazıcı ayarlı değil. Fiş kağıda basılmadı.";

    /// <summary>The kasa/network failure wording (the PDF download remains one click away).</summary>
    public const string UnreachableText = "Kasa servisine ulaşılamadı; fiş basılmadı.";

    /// <summary>
    /// Any 2xx means the kasa answered; the status is checked before the body, so an error reply's
    /// text is only used on the failure paths below.
    /// </summary>
    public static ReceiptOutcome Classify(ReceiptPrintReply? reply, int httpStatus)
    {
        if (httpStatus is >= 200 and < 300)
        {
            // A 2xx with no parseable body gives no print result, so it reads as unreachable
            // rather than as printed.
            if (reply is null)
            {
                return new(ReceiptOutcomeKind.ReceiverUnreachable, UnreachableText);
            }
            return reply.Printed
                ? new(ReceiptOutcomeKind.Printed, "Fiş yazıcıya gönderildi.")
                : new(ReceiptOutcomeKind.NotConfigured, NotConfiguredText);
        }

        // The service's own error text wins when it is non-blank; 404 always uses the fixed text,
        // and any unlisted status falls back to the unreachable wording.
        return httpStatus switch
        {
            502 => new(ReceiptOutcomeKind.PrinterFailed,
                NonEmpty(reply?.Error) ?? "Yazıcıya ulaşılamadı; fiş kağıda basılmadı."),
            409 => new(ReceiptOutcomeKind.Refused,
                NonEmpty(reply?.Error) ?? "Bu hesap için fiş basılamıyor."),
            404 => new(ReceiptOutcomeKind.Refused, "Hesap bulunamadı."),
            403 => new(ReceiptOutcomeKind.Refused, NonEmpty(reply?.Error) ?? "Bu işlem için yetkiniz yok."),
            _ => new(ReceiptOutcomeKind.ReceiverUnreachable, NonEmpty(reply?.Error) ?? UnreachableText)
        };
    }

    /// <summary>A connection failure before any reply (the local service down, the PC off the network).</summary>
    public static ReceiptOutcome ConnectionFailed() => new(ReceiptOutcomeKind.ReceiverUnreachable, UnreachableText);

    /// <summary>
    /// Blank or whitespace-only error text counts as absent so the fixed fallback shows instead of
    /// an empty message.
    /// </summary>
    private static string? NonEmpty(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}

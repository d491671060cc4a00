using System.Text;

namespace RalteTor.Edge.Core;

/// <summary>
/// Plain-text receipt: transliterate, CRLF, then drop anything that is not printable.
/// </summary>
public static class PlainTextEncoder
{
    private const string LineEnd = "\r\n";

    public static byte[] Encode(string content)
    {
        // CRLF is folded first so it turns into one newline, and then lone CRs count as line
        // breaks too.
        var normalized = TurkishAscii.Transliterate(content)
            .Replace(LineEnd, "\n")
            .Replace('\r', '\n');

        var sb = new StringBuilder(normalized.Length + 16);
        foreach (var ch in normalized)
        {
            if (ch == '\n')
            {
                sb.Append(LineEnd);
            }
            else if (ch == '\t' || !char.IsControl(ch))
            {
                sb.Append(ch);
            }
        }

        // Two trailing line breaks push the last line out on a printer that gets no cut command.
        sb.Append(LineEnd).Append(LineEnd);
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}

/// <summary>
/// The receipt body sent to the printer: plain text when the configured format is
/// <c>text</c>, ESC/POS (with the logo) otherwise.
/// </summary>
public static class PrintPayload
{
    public static byte[] Text(string content, string format, ReceiptLogo? logo) =>
        format is "text" ? PlainTextEncoder.Encode(content) : EscPosEncoder.Plain(content, logo);

    public static byte[] Qr(QrReceipt receipt, string format, ReceiptLogo? logo) =>
        format is "text" ? PlainTextEncoder.Encode(receipt.PlainText) : EscPosEncoder.WithQr(receipt, logo);
}

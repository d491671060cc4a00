/*
 * Sends a receipt straight to a network printer: the payload, plain text or ESC/POS by the
 * configured format, is built and written over a fresh TCP connection, and any exception while
 * building, connecting or writing hands the same receipt to the fallback printer. A cancelled
 * token is rethrown instead of falling back.
 */
using System.Net.Sockets;

namespace RalteTor.Edge.Core;

/// <summary>
/// Raw receipt bytes straight onto the printer's TCP socket. When the socket cannot be
/// reached or written, the fallback printer takes the job.
/// </summary>
public sealed class EscPosNetworkPrinter : IReceiptPrinter
{
    private string _host;
    private int _port;
    private IReceiptPrinter _fallback;
    private ReceiptLogo? _logo;
    private string _format;

    public EscPosNetworkPrinter(string host, int port, IReceiptPrinter fallback,
        ReceiptLogo? logo = null, string format = "auto")
    {
        _host = host;
        _port = port;
        _fallback = fallback;
        _logo = logo;
        _format = format;
    }

    public Task<ReceiptPrintResult> PrintAsync(string content, CancellationToken ct = default) =>
        SendOrFallbackAsync(() => PrintPayload.Text(content, _format, _logo), () => _fallback.PrintAsync(content, ct), ct);

    public Task<ReceiptPrintResult> PrintWithQrAsync(QrReceipt receipt, CancellationToken ct = default) =>
        SendOrFallbackAsync(() => PrintPayload.Qr(receipt, _format, _logo), () => _fallback.PrintWithQrAsync(receipt, ct), ct);

    private async Task<ReceiptPrintResult> SendOrFallbackAsync(Func<byte[]> build, Func<Task<ReceiptPrintResult>> writeBackup, CancellationToken ct)
    {
        try
        {
            // Built inside the try, so an encoding failure also sends the job to the fallback.
            var payload = build();
            using TcpClient client = new TcpClient();
            await client.ConnectAsync(_host, _port);
            await using NetworkStream stream = client.GetStream();
            await stream.WriteAsync(payload, ct);
            return new ReceiptPrintResult(PrintedOnPaper: true, Target: "direct:" + _host);
        }
        catch (Exception)
        {
            // Once the token is cancelled this throws, so a cancelled job never reaches the
            // fallback printer.
            ct.ThrowIfCancellationRequested();
            return await writeBackup();
        }
    }
}

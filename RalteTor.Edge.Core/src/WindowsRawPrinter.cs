using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Windows print-queue printer: the built receipt is sent RAW to the chosen
/// spooler queue rather than as text embedded in a driver-rasterised page, so
/// embedded printer commands stay commands the printer itself executes. If the
/// queue is missing or not ready, or the spool fails, the plain text is written
/// to a backup file and the result is a failure; nothing is reported printed
/// that was not.
/// </summary>
public sealed class WindowsRawPrinter : IReceiptPrinter
{
    /// <summary>Title the receipt is spooled under (Fiş = receipt).</summary>
    public const string DocumentName = "Fiş";

    private readonly string _queue;
    private readonly IPrintSpooler _spooler;
    private readonly IReceiptPrinter _fallback;
    private readonly ReceiptLogo? _logo;
    private readonly string _format;

    public WindowsRawPrinter(
        string queue, IPrintSpooler spooler, IReceiptPrinter fallback,
        ReceiptLogo? logo = null, string format = "auto")
    {
        _queue = queue;
        _spooler = spooler;
        _fallback = fallback;
        _logo = logo;
        _format = format;
    }

    public Task<ReceiptPrintResult> PrintAsync(string content, CancellationToken ct = default) =>
        SendOrFallbackAsync(() => PrintPayload.Text(content, _format, _logo), () => _fallback.PrintAsync(content, ct), ct);

    public Task<ReceiptPrintResult> PrintWithQrAsync(QrReceipt receipt, CancellationToken ct = default) =>
        SendOrFallbackAsync(() => PrintPayload.Qr(receipt, _format, _logo), () => _fallback.PrintWithQrAsync(receipt, ct), ct);

    private async Task<ReceiptPrintResult> SendOrFallbackAsync(
        Func<byte[]> build, Func<Task<ReceiptPrintResult>> writeBackup, CancellationToken ct)
    {
        string? cashier;
        string technical;
        try
        {
            // Queue names are matched case-insensitively, so a saved name still finds its queue
            // when only the letter case differs.
            var queue = _spooler.ListQueues()
                .FirstOrDefault(q => string.Equals(q.Name, _queue, StringComparison.OrdinalIgnoreCase));
            var view = queue is null ? null : PrinterQueues.Describe(queue);
            if (view is null)
            {
                cashier = _queue + " bulunamadı. Yazıcı kaldırılmış ya da adı değişmiş olabilir; Yazıcı Ayarları'ndan yeniden seçin.";
                technical = "Windows kuyruğu yok: " + _queue;
            }
            else
            {
                var reason = PrinterQueues.NotReadyReason(view);
                if (reason is not null)
                {
                    cashier = reason;
                    technical = $"Windows kuyruğu hazır değil ({view.StatusText}): {view.Name} (Status=0x{queue!.Status:X8}, Attributes=0x{queue.Attributes:X8})";
                }
                else
                {
                    var payload = build();
                    // Spooling runs off the calling thread; the token only stops it before it
                    // starts, not a send already under way.
                    await Task.Run(() => _spooler.SendRaw(view.Name, DocumentName, payload), ct);
                    // Success is returned only after SendRaw completes without throwing; a
                    // missing, not-ready or failed queue all go on to the backup instead.
                    return new ReceiptPrintResult(true, "windows://" + view.Name, null, null, null);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The trailing period is trimmed off the exception message so the sentence doesn't end
            // in a doubled full stop.
            cashier = "Yazıcıya gönderilemedi: " + ex.Message.Trim().TrimEnd('.') + ". Fiş basılmadı.";
            technical = $"Windows kuyruğuna RAW yazılamadı: {_queue} ({ex.GetType().Name}: {ex.Message})";
        }

        // The backup is written for every path that reaches here, and its Target replaces the
        // queue as the reported destination.
        var backup = await writeBackup();
        // The cashier text and the technical detail are kept apart, and the technical one gains
        // the backup path for diagnosis.
        return new ReceiptPrintResult(false, backup.Target, null, cashier, technical + "; fiş metni yedeklendi: " + backup.Target);
    }
}

namespace RalteTor.Edge.Core;

/// <summary>
/// Yazıcı ayarlanmamışsa kullanılır: fiş kağıda basılamaz, metin dosyaya
/// yazılır. Sessizce akmasın diye tanılayıcı uyarı taşır. Windows kuyruğu
/// seçiliyse WindowsRawPrinter çıkış yedeği olarak bunu kullanabilir
/// (Target dosya yoludur).
/// </summary>
public sealed class FileReceiptPrinter : IReceiptPrinter
{
    /// <summary>Yazıcı tanımlı olmadığında verilen tanılayıcı uyarı.</summary>
    public const string NoPrinterWarning =
        "Yazıcı tanımlı değil: fiş kağıda BASILMADI, metin dosyaya yazıldı. Ayarlar → Yazıcı sekmesinden fiş yazıcısını seçin.";
    private readonly string _directory;
    private readonly ReceiptLogo? _logo;

    public FileReceiptPrinter()
        : this(Path.Combine(AppContext.BaseDirectory, "receipts"), null)
    {
    }

    public FileReceiptPrinter(string directory, ReceiptLogo? logo = null)
    {
        _directory = directory;
        _logo = logo;
    }

    public Task<ReceiptPrintResult> PrintWithQrAsync(QrReceipt receipt, CancellationToken ct = default) =>
        PrintAsync(receipt.PlainText, ct);

    public async Task<ReceiptPrintResult> PrintAsync(string content, CancellationToken ct = default)
    {
        // Creating the directory first lets the first receipt after install succeed; it does
        // nothing if the directory already exists.
        Directory.CreateDirectory(_directory);
        // Millisecond UTC stamps keep names ordered, but two receipts in the same millisecond
        // would share one file.
        var path = Path.Combine(_directory, $"receipt-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.txt");
        // The file target can't print the bitmap; record its presence so the
        // file shows that a logo would go on paper.
        await File.WriteAllTextAsync(path, _logo is null ? content : "[LOGO]" + Environment.NewLine + content, ct);
        // The result is reported as not printed, with the warning, even though the file was
        // written.
        return new ReceiptPrintResult(false, path, NoPrinterWarning, null, null);
    }
}

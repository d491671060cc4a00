namespace RalteTor.Edge.Core;

/// <summary>The machine's print queues (implemented by WinSpoolPrintSpooler).</summary>
public interface IPrintSpooler
{
    IReadOnlyList<PrinterQueueInfo> ListQueues();

    void SendRaw(string queueName, string documentName, byte[] payload);
}

/// <summary>The raw winspool calls of one print job, one method each.</summary>
public interface IRawSpoolCalls
{
    bool Open(string queueName, out IntPtr printer, out int error);
    bool StartDoc(nint printer, string documentName, out int error);
    bool StartPage(nint printer, out int error);
    bool Write(nint printer, byte[] payload, out int written, out int error);
    bool EndPage(nint printer, out int error);
    bool EndDoc(nint printer, out int error);
    void Close(nint printer);
}

/// <summary>Where a receipt or station ticket goes: a file, a network printer or a Windows queue.</summary>
public interface IReceiptPrinter
{
    Task<ReceiptPrintResult> PrintAsync(string content, CancellationToken ct = default);

    Task<ReceiptPrintResult> PrintWithQrAsync(QrReceipt receipt, CancellationToken ct = default);
}

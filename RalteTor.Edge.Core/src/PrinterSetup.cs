/*
 * Reads Windows print queues through winspool, turns each queue's status and attribute bits into a
 * display view, and orders those views so that virtual queues sink and suggested receipt printers
 * rise. A receipt is sent through RawSpoolJob, which drives an IRawSpoolCalls implementation
 * through open, start document, start page, write, end page, end document and close, and turns a
 * failed step into an exception. WinSpoolPrintSpooler supplies both the queue list and the native
 * calls. On systems other than Windows, listing returns empty and sending throws.
 * ReceiptPrinterFactory chooses network, Windows queue or folder output from a config, and it also
 * hands the folder printer to the network and Windows printers.
 */
namespace RalteTor.Edge.Core;

using System.ComponentModel;
using System.Runtime.InteropServices;
using RalteTor.Edge.Shared;

/// <summary>
/// Windows yazıcı kuyruğunun ham bilgisi: ad, sürücü, port, varsayılanlık ve
/// <c>winspool.h</c> durum/öznitelik bitleri.
/// </summary>
public sealed record PrinterQueueInfo(
  string Name,
  string Driver,
  string Port,
  bool IsDefault,
  uint Status,
  uint Attributes);

/// <summary>Yazıcı kuyrukları → yazıcı görünümü; saf.</summary>
public static class PrinterQueues
{
  // winspool.h — PRINTER_STATUS_* ve PRINTER_ATTRIBUTE_*.
  const uint StatusPaused = 0x1;
  const uint StatusError = 0x2;
  const uint StatusPaperJam = 0x8;
  const uint StatusPaperOut = 0x10;
  const uint StatusPaperProblem = 0x40;
  const uint StatusOffline = 0x80;
  const uint StatusNotAvailable = 0x1000;
  const uint StatusUserIntervention = 0x0010_0000;
  const uint StatusDoorOpen = 0x0040_0000;

  const uint AttributeDefault = 0x4;
  const uint AttributeWorkOffline = 0x400;

  const string ErrorText = "Hata";

  /// <summary>Ham kuyruk bilgisinin durum bitlerinden okunur görünüm üretilir.</summary>
  public static PrinterQueueView Describe(PrinterQueueInfo queue)
  {
    var virtualQueue = PrinterHeuristics.IsVirtual(queue.Name, queue.Driver, queue.Port);
    // A queue counts as offline when the spooler reports it offline or not available, or when its
    // work-offline attribute is set, even if every status bit is clear.
    var offline = (queue.Status & (StatusOffline | StatusNotAvailable)) != 0
      || (queue.Attributes & AttributeWorkOffline) != 0;
    var paperOut = (queue.Status & (StatusPaperOut | StatusPaperProblem)) != 0;
    // Paper jam and door open also set Error, so Error stays true for them while the status text
    // below names the specific cause.
    var error = (queue.Status & (StatusError | StatusPaperJam | StatusUserIntervention | StatusDoorOpen)) != 0;
    var paused = (queue.Status & StatusPaused) != 0;
    // The first matching case wins, in this order: virtual, offline, paper out, jam, door open,
    // other error, paused, ready. For example, Status 0x88 (offline plus jam) gives the offline
    // text, and Status 0x0040_0002 (door open plus error) gives the door-open text.
    var status = virtualQueue ? "Fiş için uygun değil"
      : offline ? "Çevrimdışı"
      : paperOut ? "Kağıt yok"
      : (queue.Status & StatusPaperJam) != 0 ? "Kağıt sıkıştı"
      : (queue.Status & StatusDoorOpen) != 0 ? "Kapak açık"
      : error ? ErrorText
      : paused ? "Duraklatıldı"
      : "Hazır";

    return new PrinterQueueView(
      queue.Name,
      queue.Driver,
      queue.Port,
      queue.IsDefault || (queue.Attributes & AttributeDefault) != 0,
      Suggested: !virtualQueue && PrinterHeuristics.LooksLikeReceiptPrinter(queue.Name, queue.Driver),
      Offline: offline,
      Error: error,
      PaperOut: paperOut,
      StatusText: status,
      Virtual: virtualQueue,
      Paused: paused);
  }

  /// <summary>Kuyruk fiş basmaya hazır değilse nedeni; hazırsa null. Çevrimdışı, kağıtsız,
  /// hatalı ya da duraklatılmış kuyruğa fiş gönderilmez.</summary>
  public static string NotReadyReason(PrinterQueueView view)
  {
    // The checks follow the same priority as the status text, so an offline queue that is also out
    // of paper reports only offline. The method returns null when none of the four flags is set,
    // and Virtual on its own does not block printing here.
    if (view.Offline)
    {
      return $"{view.Name} çevrimdışı görünüyor. Fiş basılmadı.";
    }
    if (view.PaperOut)
    {
      return $"{view.Name} kağıtsız görünüyor. Kağıdı takıp yeniden deneyin.";
    }
    if (view.Error)
    {
      // When the status text is the generic error word, no detail is added. Otherwise the view's
      // own status text is lowercased with Turkish casing rules (dotted and dotless i) and placed
      // in parentheses.
      var detail = view.StatusText == ErrorText ? ""
        : $" ({view.StatusText.ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))})";
      return $"{view.Name} hata durumunda görünüyor{detail}. Fiş basılmadı; yazıcıyı kontrol edip yeniden deneyin.";
    }
    if (view.Paused)
    {
      return $"{view.Name} duraklatılmış görünüyor. Fiş basılmadı; Windows'ta yazıcı kuyruğunu sürdürüp yeniden deneyin.";
    }
    return null;
  }

  /// <summary>Önerilen varsayılan üstte; sanal yazıcılar en altta.</summary>
  public static IReadOnlyList<PrinterQueueView> Rank(IEnumerable<PrinterQueueInfo> queues) =>
    [.. queues.Select(Describe)
      .OrderBy(q => q.Virtual)
      .ThenByDescending(q => q.Suggested)
      .ThenByDescending(q => q.IsDefault)
      .ThenBy(q => q.Name, StringComparer.CurrentCultureIgnoreCase)];
}

/// <summary>
/// Windows çıktı yöneticisi — <c>winspool.drv</c> P/Invoke ile kuyrukların listelenmesi
/// ve ham (RAW) iş gönderimi.
/// </summary>
public sealed class WinSpoolPrintSpooler : IPrintSpooler
{
  /// <summary>
  /// Local queues and connected network queues are enumerated together by OR-ing these two flags.
  /// </summary>
  const uint PrinterEnumLocal = 0x0000_0002;
  const uint PrinterEnumConnections = 0x0000_0004;

  // ERROR_INSUFFICIENT_BUFFER — boyut sorgusunda EnumPrintersW gerekli boyutu bununla bildirir.
  const int ErrorInsufficientBuffer = 122;

  /// <summary>PRINTER_INFO_2W düzeni.</summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct PrinterInfo2
  {
    /// <summary>
    /// The field order and types must match PRINTER_INFO_2W exactly, because entries are read at
    /// fixed strides of this struct's size. Only the name, port, driver, Attributes and Status
    /// fields are read.
    /// </summary>
    public IntPtr pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment;
    public IntPtr pLocation, pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters;
    public IntPtr pSecurityDescriptor;
    public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
  }

  [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr printerEnum,
    uint bufferSize, out uint needed, out uint returned);

  [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool GetDefaultPrinter(System.Text.StringBuilder buffer, ref int size);

  [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

  [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool StartPagePrinter(IntPtr printer);

  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);

  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool EndPagePrinter(IntPtr printer);

  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool EndDocPrinter(IntPtr printer);

  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool ClosePrinter(IntPtr printer);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct DocInfo1
  {
    [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
    [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
    [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
  }

  /// <summary>Ham gönderim çağrılarının winspool üzerinden yerel uygulaması.</summary>
  sealed class NativeRawSpoolCalls : IRawSpoolCalls
  {
    /// <summary>
    /// Holds no state, so one shared instance serves every send.
    /// </summary>
    public static readonly NativeRawSpoolCalls Instance = new();

    public bool Open(string queueName, out IntPtr printer, out int error) =>
      Report(OpenPrinter(queueName, out printer, IntPtr.Zero), out error);

    public bool StartDoc(nint printer, string documentName, out int error)
    {
      // The RAW datatype passes the bytes to the printer unchanged, so the payload must already be
      // in the printer's own command language. A null output file sends the job to the queue's
      // port.
      var doc = new DocInfo1 { pDocName = documentName, pOutputFile = null, pDatatype = "RAW" };
      return Report(StartDocPrinter(printer, 1, ref doc) != 0, out error);
    }

    public bool StartPage(nint printer, out int error) => Report(StartPagePrinter(printer), out error);

    public bool Write(nint printer, byte[] payload, out int written, out int error)
    {
      // WritePrinter takes a pointer, so the managed array is copied into unmanaged memory, and
      // that memory is freed even if the write throws.
      var buffer = Marshal.AllocHGlobal(payload.Length);
      try
      {
        Marshal.Copy(payload, 0, buffer, payload.Length);
        return Report(WritePrinter(printer, buffer, payload.Length, out written), out error);
      }
      finally { Marshal.FreeHGlobal(buffer); }
    }

    public bool EndPage(nint printer, out int error) => Report(EndPagePrinter(printer), out error);

    public bool EndDoc(nint printer, out int error) => Report(EndDocPrinter(printer), out error);

    public void Close(nint printer) => ClosePrinter(printer);

    /// <summary>
    /// The last Win32 error is read only on failure and directly after the native call, before
    /// another call can overwrite it. Success reports 0.
    /// </summary>
    static bool Report(bool ok, out int error)
    {
      error = ok ? 0 : Marshal.GetLastWin32Error();
      return ok;
    }
  }

  public IReadOnlyList<PrinterQueueInfo> ListQueues()
  {
    if (!OperatingSystem.IsWindows())
    {
      return [];
    }

    var flags = PrinterEnumLocal | PrinterEnumConnections;

    // This first call passes no buffer only to learn the size. Failing with
    // ERROR_INSUFFICIENT_BUFFER is the expected outcome, and needed then holds the byte count. Any
    // other failure throws.
    if (!EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _)
      && Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
    {
      throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    // A needed size of zero means there are no queues to read.
    if (needed == 0)
    {
      return [];
    }

    var buffer = Marshal.AllocHGlobal((int)needed);
    try
    {
      if (!EnumPrinters(flags, null, 2, buffer, needed, out _, out var count))
      {
        throw new Win32Exception(Marshal.GetLastWin32Error());
      }

      var defaultName = DefaultPrinterName();
      var size = Marshal.SizeOf<PrinterInfo2>();
      var result = new List<PrinterQueueInfo>((int)count);
      for (var i = 0; i < count; i++)
      {
        // Entries lie back to back at the struct size. The strings they point to are read into
        // managed strings here, before the finally block frees the buffer.
        var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + (i * size));
        var name = Marshal.PtrToStringUni(info.pPrinterName) ?? "";
        if (name.Length == 0)
        {
          continue; // Adsız kuyruk listeye alınmaz.
        }

        result.Add(new PrinterQueueInfo(
          name,
          Marshal.PtrToStringUni(info.pDriverName),
          Marshal.PtrToStringUni(info.pPortName),
          string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
          info.Status,
          info.Attributes));
      }
      return result;
    }
    finally { Marshal.FreeHGlobal(buffer); }
  }

  public void SendRaw(string queueName, string documentName, byte[] payload)
  {
    if (!OperatingSystem.IsWindows())
    {
      throw new PlatformNotSupportedException("Windows yazıcısı yalnız Windows'ta kullanılabilir.");
    }

    // Guarded by the platform check above, so the native winspool calls run only on Windows.
    RawSpoolJob.Send(NativeRawSpoolCalls.Instance, queueName, documentName, payload);
  }

  static string DefaultPrinterName()
  {
    // Boyut sorgusu.
    var size = 0;
    // This call passes a null buffer only to learn the required size in characters, and its return
    // value is ignored. If there is no default printer, size stays 0 and null is returned.
    GetDefaultPrinter(null, ref size);
    if (size <= 0)
    {
      return null;
    }
    var buffer = new System.Text.StringBuilder(size);
    return GetDefaultPrinter(buffer, ref size) ? buffer.ToString() : null;
  }
}

/// <summary>Yazıcı kuyruğunun ham gönderim dikişi — gerçek spooler'a dokunmadan sınanabilsin diye.</summary>
internal static class RawSpoolJob
{
  /// <summary>
  /// Ham tamponu kuyruğa tek iş olarak verir; başarısız adımın Win32 hata kodu
  /// <c>Win32Exception</c> olarak fırlatılır.
  /// </summary>
  public static void Send(IRawSpoolCalls calls, string queueName, string documentName, byte[] payload)
  {
    // An Open failure throws before the try block, so Close is never called on a handle that did
    // not open.
    if (!calls.Open(queueName, out var printer, out var error))
    {
      throw new Win32Exception(error);
    }
    var docStarted = false;
    try
    {
      if (!calls.StartDoc(printer, documentName, out error))
      {
        throw new Win32Exception(error);
      }
      docStarted = true;
      if (!calls.StartPage(printer, out error))
      {
        throw new Win32Exception(error);
      }
      // Write and EndPage both run before any result is checked, so the page is ended even when
      // the write fails. A write error is reported ahead of an end-page error.
      var written = calls.Write(printer, payload, out var got, out var writeError);
      var pageEnded = calls.EndPage(printer, out var endPageError);
      if (!written)
      {
        throw new Win32Exception(writeError);
      }
      // A short write throws IOException instead of Win32Exception. For example, 512 of 1024 bytes
      // written reports both counts.
      if (got != payload.Length)
      {
        throw new System.IO.IOException(
          $"Yazıcıya {payload.Length} bayttan yalnız {got} bayt yazılabildi.");
      }
      if (!pageEnded)
      {
        throw new Win32Exception(endPageError);
      }
      // The flag is cleared before EndDoc, so a failing EndDoc is not called a second time from
      // the finally block.
      docStarted = false;
      if (!calls.EndDoc(printer, out var endDocError))
      {
        throw new Win32Exception(endDocError);
      }
    }
    finally
    {
      // Başlatılıp bitirilmemiş belge kuyrukta açık kalmasın diye kapatılır.
      if (docStarted)
      {
        calls.EndDoc(printer, out _);
      }
      // Runs on every path after a successful Open, including every exception thrown inside the
      // try block.
      calls.Close(printer);
    }
  }
}

/// <summary>
/// Ayara göre fiş yazıcısını kurar: ağ, Windows kuyruğu ya da yerel klasör. Ağ ve Windows
/// çıkışları yerel dosya çıkışını da yanında taşır.
/// </summary>
public sealed class ReceiptPrinterFactory
{
  readonly IPrintSpooler _spooler;
  readonly string _receiptsDirectory;
  readonly ReceiptLogoCache _logos;

  public ReceiptPrinterFactory(IPrintSpooler spooler, string receiptsDirectory,
    ReceiptLogoCache logos = null)
  {
    _spooler = spooler;
    _receiptsDirectory = receiptsDirectory;
    // When no cache is given, a new one is built with a null argument.
    _logos = logos ?? new(null);
  }

  /// <summary>Ayardan yazıcı örneği. Metin biçiminde logo kullanılmaz; logo genişliği
  /// kağıt ebatından gelir.</summary>
  public IReceiptPrinter Create(PrinterConfigView config, string logoDataUrl = null)
  {
    // The text format gets no logo. Any other format asks the cache for the logo at the dot width
    // derived from the paper width.
    var logo = config.Format == "text"
      ? null
      : _logos.Get(logoDataUrl, PrinterPaper.Dots(config.Width));
    var local = new FileReceiptPrinter(_receiptsDirectory, logo);
    // An unknown or empty mode falls back to folder output alone. The network and Windows printers
    // also receive the folder printer, the logo and the format.
    return config.Mode switch
    {
      "network" => new EscPosNetworkPrinter(config.Host, config.Port, local, logo, config.Format),
      "windows" => new WindowsRawPrinter(config.Queue, _spooler, local, logo, config.Format),
      _ => local,
    };
  }
}

/// <summary>Etkin fiş yazıcısı ve onun ayarı.</summary>
public sealed record ActiveReceiptPrinter(IReceiptPrinter Printer, PrinterConfigView Config)
{
  /// <summary>Kağıt genişliğine göre satır başına sütun sayısı.</summary>
  public int Columns => PrinterPaper.Columns(Config.Width);
}

/// <summary>Ayar kaydetmenin sonucu: başarı, hata metni ve ayar.</summary>
public sealed record PrinterSaveResult(bool Ok, string Error, PrinterConfigView Config);

namespace RalteTor.Edge.Shared;

/// <summary>
/// Yazıcı bağlantı modlarının tek kaynağı (dosya/ağ/Windows).
/// </summary>
public static class PrinterModes
{
    /// <summary>
    /// These strings are compared exactly and case-sensitively by IsKnown and Label; keep them
    /// lowercase.
    /// </summary>
    public const string File = "file";
    public const string Network = "network";
    public const string Windows = "windows";

    /// <summary>
    /// File is a known mode, but Label has no case for it and shows it as having no printer.
    /// </summary>
    public static bool IsKnown(string mode) => mode == File || mode == Network || mode == Windows;

    /// <summary>Modun kullanıcıya görünen adı.</summary>
    public static string Label(string mode) => mode switch
    {
        Windows => "Windows yazıcısı (USB)",
        Network => "Ağ yazıcısı",
        _ => "Yazıcı yok",
    };
}

/// <summary>Fiş rotası rolleri.</summary>
public static class PrinterRoles
{
    public const string Receipt = "receipt";
    public const string Kitchen = "kitchen";
    public const string Bar = "bar";

    public static bool IsKnown(string role) => role == Receipt || role == Kitchen || role == Bar;

    /// <summary>Rol boşsa fiş kabul edilir; bilinmeyen rolde null döner.</summary>
    public static string? Normalize(string? role)
    {
        // Trimming and lowercasing let " Kitchen " match; null, empty or blank input becomes the
        // receipt role.
        string? trimmed = role?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(trimmed)) return Receipt;
        return IsKnown(trimmed) ? trimmed : null;
    }

    /// <summary>Ürünün hazırlık istasyonuna göre fiş rotası — bilinmeyen istasyonda null.</summary>
    public static string? ForPrepStation(string? prepStation) => prepStation switch
    {
        Kitchen => Kitchen,
        Bar => Bar,
        _ => null,
    };

    /// <summary>
    /// Any role other than kitchen or bar, including unknown ones, is shown as a receipt.
    /// </summary>
    public static string StationLabel(string role) => role switch
    {
        Kitchen => "Mutfak",
        Bar => "Bar",
        _ => "Fiş",
    };

    /// <summary>
    /// Must list the same roles that IsKnown accepts, in display order.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = [Receipt, Kitchen, Bar];
}

/// <summary>
/// Fiş biçimleri: otomatik, ESC/POS ve düz metin.
/// </summary>
public static class PrinterFormats
{
    /// <summary>
    /// Auto is the default format and also the label shown for any unrecognised format.
    /// </summary>
    public const string Auto = "auto";
    public const string EscPos = "escpos";
    public const string PlainText = "text";

    public static bool IsKnown(string format) => format == Auto || format == EscPos || format == PlainText;

    /// <summary>Biçimin kullanıcıya görünen adı.</summary>
    public static string Label(string format) => format switch
    {
        EscPos => "ESC/POS",
        PlainText => "Düz metin",
        _ => "Otomatik",
    };
}

/// <summary>Fiş kağıdı genişlikleri ve bunlara karşılık gelen sütun ve nokta sayıları.</summary>
public static class PrinterPaper
{
    /// <summary>
    /// Widths are in millimetres; Columns and Dots treat every width that is not 80 as 58, so check
    /// IsSupported first.
    /// </summary>
    public const int Narrow = 58;
    public const int Wide = 80;

    /// <summary>Yalnızca 58 mm ve 80 mm desteklenir.</summary>
    public static bool IsSupported(int widthMm) => widthMm == Narrow || widthMm == Wide;

    /// <summary>Fiş sütun sayısı — 58 mm: 32, 80 mm: 48.</summary>
    public static int Columns(int widthMm) => widthMm == Wide ? WideColumns : NarrowColumns;

    /// <summary>Satırdaki nokta sayısı — 58 mm: 384, 80 mm: 576.</summary>
    public static int Dots(int widthMm) => widthMm == Wide ? WideDots : NarrowDots;

    /// <summary>
    /// At 58 mm, 384 dots over 32 columns gives 12 dots per character; at 80 mm, 576 over 48 also
    /// gives 12.
    /// </summary>
    public const int NarrowColumns = 32;
    public const int WideColumns = 48;

    public const int NarrowDots = 384;
    public const int WideDots = 576;

    /// <summary>
    /// Used for network printers when no port is set.
    /// </summary>
    public const int DefaultNetworkPort = 9100;
}

/// <summary>
/// Bir cihazın etkin yazıcı ayarının görünümü.
/// </summary>
/// <param name="Mode">Bağlantı modu.</param>
/// <param name="Host">Ağ yazıcısının adresi.</param>
/// <param name="Port">Ağ yazıcısının portu.</param>
/// <param name="Queue">Windows yazıcı kuyruğunun adı.</param>
/// <param name="Width">Kağıt genişliği (mm).</param>
/// <param name="Configured">Ayar yapılmışsa true.</param>
/// <param name="Source">Ayarın kaynağı.</param>
public sealed record PrinterConfigView(
    string Mode,
    string? Host,
    int Port,
    string? Queue,
    int Width,
    bool Configured,
    string Source,
    string Format = PrinterFormats.Auto,
    string Role = PrinterRoles.Receipt);

namespace RalteTor.Edge.Shared;

/// <summary>Body of a printer settings update.</summary>
public sealed record PrinterUpdateRequest(
    string Mode,
    string? Host = null,
    int? Port = null,
    string? Queue = null,
    int? Width = null,
    string? Format = null,
    string? Role = null);

/// <summary>Copy shared by every screen that shows the printer.</summary>
public static class PrinterStatusText
{
    /// <summary>
    /// The paper widths a settings screen offers; these are the same two values GuessWidthMm can
    /// return.
    /// </summary>
    public static IReadOnlyList<int> Widths { get; } = [PrinterPaper.Narrow, PrinterPaper.Wide];

    public const string NotConfigured = "Yazıcı ayarlı değil — fişler dosyaya kaydediliyor";

    /// <summary>What the printer is called: IP:port for a network printer,
    /// otherwise the queue's own name.</summary>
    public static string Target(PrinterConfigView config)
        => config.Mode == "network" ? $"{config.Host}:{config.Port}" : config.Queue ?? "Windows yazıcısı";

    /// <summary>Status of the printer device. Null renders as
    /// <see cref="NotConfigured"/> so the caller does not repeat the null-check.</summary>
    public static string Describe(PrinterConfigView config)
        => config is null || !config.Configured
            ? NotConfigured
            : $"Fiş yazıcısı: {Target(config)} ({config.Width} mm)";

    /// <summary>
    /// The label of the printer <i>setting</i>, as opposed to <see cref="Describe"/>
    /// which is the status of the printer <i>device</i>.
    /// </summary>
    public static string Summary(PrinterConfigView? config)
    {
        // An unconfigured setting and a missing one read the same, so callers need no separate
        // null check.
        if (config is null || !config.Configured)
        {
            // Role is read only from a config that exists; a null config, or any role other than
            // kitchen or bar, gets the generic file-saving wording.
            return config?.Role switch
            {
                "kitchen" => "mutfak sipariş fişi kağıda basılmıyor",
                "bar" => "bar sipariş fişi kağıda basılmıyor",
                _ => "fişler kağıda basılmıyor, dosyaya kaydediliyor"
            };
        }

        // Network printers show only their address; any other mode shows the queue name followed
        // by the mode label.
        var target = config.Mode == "network" ? $"Ağ yazıcısı {Target(config)}" : $"{Target(config)} · {PrinterModes.Label(config.Mode)}";
        return $"{target} · {config.Width} mm · {PrinterFormats.Label(config.Format)}";
    }
}

/*
 * Works out the effective printer setting for each printer role and saves validated changes.
 * Values stored in the local database's Meta table take priority over the appsettings "Printer"
 * section. GetAsync reads the role's Meta keys: a known stored mode wins; otherwise the receipt
 * role falls back to appsettings, and other roles start as unset file mode. Validate checks a
 * request (for windows mode, against the spooler's current queues) and produces a view through
 * Build, which SaveAsync writes key by key before a single SaveChangesAsync. ResolveAsync turns a
 * view into a printer unit through the factory.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Yazıcı ayarının KAYNAĞI ve KAYDETME yolu. İki katman vardır:
/// <list type="bullet">
/// <item><description><b>appsettings.json</b> (<c>Printer</c>) — sürümle gelen varsayılan + kurulum/fabrika ayarı.</description></item>
/// <item><description><b>Yerel DB (<c>Meta</c>)</b> — ödül masasındaki "Yazıcı Ayarları" ekranından girilen değer; varsa appsettings'i EZER.</description></item>
/// </list>
/// </summary>
public sealed class PrinterSettingsService
{
    /// <summary>
    /// Stored in each view's source to show where the effective setting came from: the database,
    /// appsettings, or neither.
    /// </summary>
    public const string SourceDatabase = "db";
    public const string SourceAppSettings = "appsettings";
    public const string SourceUnset = "unset";

    private readonly EdgeDbContext _db;
    private readonly IConfiguration _configuration;
    private readonly IPrintSpooler _spooler;
    private readonly ReceiptPrinterFactory _factory;
    private readonly ILogger<PrinterSettingsService> _logger;

    public PrinterSettingsService(EdgeDbContext db, IConfiguration configuration, IPrintSpooler spooler,
        ReceiptPrinterFactory factory, ILogger<PrinterSettingsService> logger)
    {
        _db = db;
        _configuration = configuration;
        _spooler = spooler;
        _factory = factory;
        _logger = logger;
    }

    /// <summary>
    /// Bir yazıcı birimi için EFEKTİF ayar (DB ezer; yoksa appsettings; o da yoksa "Kaydedilmedi").
    /// Parametresiz yüzey FİŞ yazıcısını okur.
    /// </summary>
    public Task<PrinterConfigView> GetAsync(CancellationToken ct = default) => GetAsync("receipt", ct);

    /// <summary>
    /// Stored host, port, queue, width and format are used only when the stored mode is known; if
    /// the mode key is missing or unknown, the whole DB layer is ignored. Unparsable port or width
    /// values become null and Build replaces them with defaults.
    /// </summary>
    public async Task<PrinterConfigView> GetAsync(string role, CancellationToken ct = default)
    {
        var keys = SettingsKeys.PrinterKeys(role);
        // All six keys of the role are fetched in one query and mapped with ordinal key
        // comparison.
        string[] wanted = [keys.Mode, keys.Host, keys.Port, keys.Queue, keys.Width, keys.Format];
        var meta = await _db.Meta.AsNoTracking()
            .Where(m => wanted.Contains(m.Key))
            .ToDictionaryAsync(m => m.Key, m => m.Value, StringComparer.Ordinal, ct);

        if (meta.TryGetValue(keys.Mode, out var dbMode) && PrinterModes.IsKnown(dbMode))
        {
            return Build(role,
                dbMode,
                meta.GetValueOrDefault(keys.Host),
                ParseInt(meta.GetValueOrDefault(keys.Port)),
                meta.GetValueOrDefault(keys.Queue),
                ParseInt(meta.GetValueOrDefault(keys.Width)),
                meta.GetValueOrDefault(keys.Format),
                SourceDatabase);
        }
        // Fiş yazıcısı appsettings'teki tek-yazıcı ayarını miras alır; diğer yazıcılar
        // kaydedilmemişse dosya moduyla başlar.
        return role == "receipt"
            ? FromAppSettings()
            : Build(role, "file", null, null, null, null, null, SourceUnset);
    }

    /// <summary>Ayarı çöz + mod'a karşılık gelen yazıcı birimini kur.</summary>
    public async Task<ActiveReceiptPrinter> ResolveAsync(CancellationToken ct = default)
    {
        var config = await GetAsync(ct);
        return await ResolveAsync(config, ct);
    }

    /// <summary>
    /// Verilen ayarla yazıcı birimini kurar; fiş logosu yalnız fiş yazıcısı için okunur.
    /// </summary>
    public async Task<ActiveReceiptPrinter> ResolveAsync(PrinterConfigView config, CancellationToken ct = default)
    {
        // The logo is read only for the receipt role, so other roles get a null logo.
        string? logo = config.Role == "receipt"
            ? await SettingsService.ReceiptLogoAsync(_db, ct)
            : null;
        return new ActiveReceiptPrinter(_factory.Create(config, logo), config);
    }

    /// <summary>
    /// Baskı sonucunu günlüğe yazar: hata uyarı olarak, kağıda basılmayan fiş bilgi olarak.
    /// </summary>
    public ReceiptPrintResult Logged(ReceiptPrintResult result)
    {
        // An error takes precedence over the not-printed case, and the diagnostic text is logged
        // in preference to the bare error when it is present.
        if (result.Error is not null)
            _logger.LogWarning("Fiş kağıda basılamadı: {Diagnostic}", result.Diagnostic ?? result.Error);
        else if (!result.PrintedOnPaper)
            _logger.LogInformation("Yazıcı tanımlı değil; fiş metni yedeklendi: {Path}", result.Target);
        return result;
    }

    // ------------- keşif -------------

    /// <summary>Bu kasa servisindeki Windows yazıcı kuyrukları.</summary>
    public IReadOnlyList<PrinterQueueView> ListQueues() => PrinterQueues.Rank(_spooler.ListQueues());

    // ------------- doğrulama -------------

    public (PrinterConfigView? Config, string? Error) Validate(PrinterUpdateRequest? request)
        => Validate(PrinterRoles.Normalize(request?.Role) ?? "receipt", request);

    public (PrinterConfigView? Config, string? Error) Validate(string role, PrinterUpdateRequest? request)
    {
        var mode = request?.Mode?.Trim().ToLowerInvariant();
        // Only windows mode needs the spooler's queue list; other modes pass an empty list, so the
        // spooler is not queried.
        IReadOnlyList<PrinterQueueInfo> queues =
            mode == "windows" ? _spooler.ListQueues() : Array.Empty<PrinterQueueInfo>();
        return Validate(role, request, queues);
    }

    /// <summary>
    /// Saf doğrulama. Windows modu: kuyruk <c>ListQueues()</c> ile VAR olmalı ve sanal yazıcı olmamalı.
    /// </summary>
    public static (PrinterConfigView? Config, string? Error) Validate(
        PrinterUpdateRequest? request,
        IReadOnlyCollection<PrinterQueueInfo> queues)
        => Validate(PrinterRoles.Normalize(request?.Role) ?? "receipt", request, queues);

    public static (PrinterConfigView? Config, string? Error) Validate(
        string role,
        PrinterUpdateRequest? request,
        IReadOnlyCollection<PrinterQueueInfo> queues)
    {
        // Mode is trimmed and lower-cased, so " Network " is accepted as network.
        var mode = request?.Mode?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(mode)) return (null, "Yazıcı türü seçilmedi.");
        if (!PrinterModes.IsKnown(mode)) return (null, "Bilinmeyen yazıcı türü: " + request!.Mode);

        // Varsayılan kağıt genişliği 58 mm.
        var width = request!.Width ?? PrinterPaper.Narrow;
        if (!PrinterPaper.IsSupported(width)) return (null, "Kağıt genişliği 58 mm ya da 80 mm olmalı.");

        // A blank format becomes "auto"; any other value must be a known format after trimming and
        // lower-casing.
        var format = string.IsNullOrWhiteSpace(request.Format) ? "auto" : request.Format.Trim().ToLowerInvariant();
        if (!PrinterFormats.IsKnown(format)) return (null, "Bilinmeyen yazdırma biçimi: " + request.Format);

        if (mode == "network")
        {
            var host = request.Host?.Trim();
            if (string.IsNullOrEmpty(host)) return (null, "Ağ yazıcısının IP adresi girilmeli.");
            // The host is limited to 253 characters with no whitespace; it is not otherwise
            // checked as an IP address.
            if (host.Length > 253 || host.Any(char.IsWhiteSpace)) return (null, "Geçersiz yazıcı adresi: " + host);
            // A missing port uses the default network port, while an explicit port such as 0 or
            // 70000 is rejected.
            var port = request.Port ?? PrinterPaper.DefaultNetworkPort;
            if (port is < 1 or > 65535) return (null, "Port 1 ile 65535 arasında olmalı.");
            return (Build(role, mode, host, port, null, width, format, SourceDatabase), null);
        }
        if (mode == "windows")
        {
            var queue = request.Queue?.Trim();
            if (string.IsNullOrEmpty(queue)) return (null, "Windows yazıcısı seçilmedi.");
            // Matching ignores case, and the stored queue is the spooler's own name: "epson tm"
            // matching "EPSON TM" is saved as "EPSON TM".
            var match = queues.FirstOrDefault(q => string.Equals(q.Name, queue, StringComparison.OrdinalIgnoreCase));
            if (match is null)
                return (null, "Bu yazıcı kasa servisinde bulunamadı: " + queue + ". \"Yazıcıları Bul\" ile listeyi yenileyin.");
            // Sanal yazıcılar (PDF vb.) fiş basamaz.
            if (PrinterHeuristics.IsVirtual(match.Name, match.Driver, match.Port))
                return (null, match.Name + " fiş basamaz (sanal yazıcı). Listeden fiş yazıcısını seçin.");
            return (Build(role, mode, null, null, match.Name, width, format, SourceDatabase), null);
        }
        // Any known mode other than network and windows is saved as file mode with the chosen
        // width and format.
        return (Build(role, "file", null, null, null, width, format, SourceDatabase), null);
    }

    /// <summary>Doğrula + Meta'ya yaz. Geçersizse DB'ye DOKUNULMAZ.</summary>
    public Task<PrinterSaveResult> SaveAsync(PrinterUpdateRequest? request, CancellationToken ct = default)
        => SaveAsync(PrinterRoles.Normalize(request?.Role) ?? "receipt", request, ct);

    public async Task<PrinterSaveResult> SaveAsync(string role, PrinterUpdateRequest? request, CancellationToken ct = default)
    {
        // Validation runs before anything is staged, so a rejected request leaves Meta untouched
        // and returns the current effective setting.
        var (config, error) = Validate(role, request);
        if (config is null) return new PrinterSaveResult(false, error, await GetAsync(role, ct));

        var keys = SettingsKeys.PrinterKeys(role);
        // SetAsync only stages changes; the single SaveChangesAsync below commits them together.
        // Host and port are written only for network mode and the queue only for windows mode, so
        // keys from an earlier mode stay in Meta.
        await SetAsync(keys.Mode, config.Mode, ct);
        await SetAsync(keys.Width, config.Width.ToString(CultureInfo.InvariantCulture), ct);
        await SetAsync(keys.Format, config.Format, ct);
        if (config.Mode == "network")
        {
            await SetAsync(keys.Host, config.Host!, ct);
            await SetAsync(keys.Port, config.Port.ToString(CultureInfo.InvariantCulture), ct);
        }
        if (config.Mode == "windows")
            await SetAsync(keys.Queue, config.Queue!, ct);

        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("{Station} yazıcısı ayarı kaydedildi: {Status}.", PrinterRoles.StationLabel(role), PrinterStatusText.Summary(config));
        // The result is re-read through GetAsync so the caller sees the effective view after
        // Build's normalisation.
        return new PrinterSaveResult(true, null, await GetAsync(role, ct));
    }

    // ------------- iç -------------

    private PrinterConfigView FromAppSettings()
    {
        // A missing Printer:Mode reads as file.
        var mode = _configuration["Printer:Mode"]?.Trim().ToLowerInvariant() ?? "file";
        var width = ParseInt(_configuration["Printer:Width"]);
        // Eski escpos değeri ağ yazıcısı olarak okunur.
        if (mode is "escpos" or "network")
            // Host verilmemişse yerel makine varsayılır.
            return Build("receipt", "network", _configuration["Printer:Host"]?.Trim() ?? "127.0.0.1",
                ParseInt(_configuration["Printer:Port"]), null, width, null, SourceAppSettings);
        // Windows mode without a queue falls through to the file result below, passing through the
        // warning branch.
        if (mode == "windows" && !string.IsNullOrWhiteSpace(_configuration["Printer:Queue"]))
            return Build("receipt", mode, null, null, _configuration["Printer:Queue"]!.Trim(), width, null, SourceAppSettings);
        // Tanınmayan mod uyarıyla dosya moduna düşer.
        if (mode != "file")
            _logger.LogWarning("Printer:Mode='{Mode}' TANINMIYOR — dosya moduna düşülüyor. Geçerli değerler: file, escpos, windows.", mode);
        // Width from appsettings is still honoured in file mode; format is always left to default
        // to "auto".
        return Build("receipt", "file", null, null, null, width, null, SourceAppSettings);
    }

    private static PrinterConfigView Build(string role, string mode, string? host, int? port, string? queue,
        int? width, string? format, string source)
    {
        // Build normalises every view: an unsupported or missing width becomes narrow paper, a
        // port outside 1–65535 becomes the default network port, and an unknown format becomes
        // "auto".
        var effectiveWidth = width.HasValue && PrinterPaper.IsSupported(width.Value) ? width.Value : PrinterPaper.Narrow;
        var effectivePort = port is >= 1 and <= 65535 ? port.Value : PrinterPaper.DefaultNetworkPort;
        var effectiveFormat = PrinterFormats.IsKnown(format) ? format! : "auto";
        // Only network mode with a host or windows mode with a queue is usable; every other case
        // is reported unusable with effective mode file. For example, network with a blank host
        // yields mode "file", usable false, with the source kept as given.
        var usable = mode == "network" ? !string.IsNullOrWhiteSpace(host)
                   : mode == "windows" ? !string.IsNullOrWhiteSpace(queue)
                   : false;
        return new PrinterConfigView(
            usable ? mode : "file",   // kullanılamıyorsa etkin mod file
            string.IsNullOrWhiteSpace(host) ? null : host.Trim(),
            effectivePort,
            string.IsNullOrWhiteSpace(queue) ? null : queue.Trim(),
            effectiveWidth, usable, source, effectiveFormat, role);
    }

    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        // FindAsync looks at tracked entities before querying, so setting the same key twice
        // before saving updates the staged row instead of adding a duplicate.
        var meta = await _db.Meta.FindAsync([key], ct);
        if (meta is null) _db.Meta.Add(new EdgeMeta { Key = key, Value = value });
        else meta.Value = value;
    }

    /// <summary>
    /// Parses with invariant culture; null, blank or non-numeric input gives null.
    /// </summary>
    private static int? ParseInt(string? raw)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
}

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// Executes the console commands that arrive <b>from the cloud</b>.
///
/// <para>Every branch is gated on the console module being turned on in <b>this</b> node's settings — the cloud asking
/// is not enough — and every unrecognised or malformed payload is a logged no-op.</para>
/// </summary>
public sealed class ConsoleCloudCommands
{
    public const string WakeKind = "console.wake";
    public const string ScanKind = "console.scan";
    public const string BindTableKind = "console.bind-table";

    /// <summary>
    /// The actor recorded for a cloud-initiated wake.
    /// </summary>
    private const string CloudActor = "cloud";

    private readonly EdgeDbContext db;
    private readonly ConsoleSettingsProvider settings;
    private readonly ConsoleManagementService management;
    private readonly ConsoleDiscoveryService discovery;
    private readonly ILogger<ConsoleCloudCommands> logger;

    public ConsoleCloudCommands(
        EdgeDbContext db,
        ConsoleSettingsProvider settings,
        ConsoleManagementService management,
        ConsoleDiscoveryService discovery,
        ILogger<ConsoleCloudCommands> logger)
    {
        this.db = db;
        this.settings = settings;
        this.management = management;
        this.discovery = discovery;
        this.logger = logger;
    }

    /// <summary>
    /// Executes a cloud wake through the management service. The module, the automation switches,
    /// the console's own automation flag and a stored credential must all allow it. Returns a short
    /// outcome string for the cloud's command-result record.
    /// </summary>
    public async Task<string> WakeAsync(string? payloadJson, long cloudCommandId, CancellationToken ct = default)
    {
        // The payload is validated before any setting is read, so a malformed command is reported
        // as invalid_payload even on a node whose module is off.
        var hostId = ReadHostId(payloadJson);
        if (hostId is null)
        {
            logger.LogWarning("Bulut konsol komutu reddedildi: hostId geçerli bir onaltılık kimlik değil.");
            return "invalid_payload";
        }

        var cfg = await settings.CurrentAsync(ct);
        if (!cfg.Enabled)
        {
            logger.LogInformation("Bulut uyandırma komutu yok sayıldı: konsol modülü bu düğümde kapalı.");
            return "module_disabled";
        }

        var automation = await settings.AutomationAsync(ct);
        // Both the master switch and the wake switch are needed; either one off returns the same
        // automation_disabled code as the per-console flag below.
        if (!automation.Master || !automation.Wake)
        {
            logger.LogInformation("Bulut uyandırma komutu yok sayıldı: otomasyon şalteri kapalı.");
            return "automation_disabled";
        }

        // Read without tracking: this method only inspects the console, and the management service
        // does the write.
        var device = await db.Consoles.AsNoTracking().FirstOrDefaultAsync(c => c.HostId == hostId, ct);
        if (device is null)
        {
            logger.LogInformation("Bulut uyandırma komutu yok sayıldı: {HostId} bu düğümde bilinmiyor.", hostId);
            return "unknown_host";
        }
        if (!device.AutomationEnabled)
        {
            logger.LogInformation("Bulut uyandırma komutu yok sayıldı: {Console} için otomasyon kapalı.",
                device.HostName ?? device.HostId);
            return "automation_disabled";
        }
        if (!ConsoleCredentialService.HasCredential(device))
        {
            logger.LogInformation("Bulut uyandırma komutu yok sayıldı: {Console} için kayıt anahtarı tanımlı değil.",
                device.HostName ?? device.HostId);
            return "no_credential";
        }

        // The cloud command id goes to the management service alongside the console, so a
        // redelivered cloud command can be recognised there rather than checked here.
        var result = await management.EnqueueCloudWakeAsync(device.Id, cloudCommandId, CloudActor, ct);
        logger.LogInformation("Bulut uyandırma komutu uygulandı: {Console} → {Outcome}.",
            device.HostName ?? device.HostId, result.Created ? "kuyruğa alındı" : result.Reason ?? "yinelenen");
        // A refusal without a reason is reported as "duplicate", matching the log line above.
        return result.Created ? "queued" : result.Reason ?? "duplicate";
    }

    /// <summary>
    /// Runs an on-demand discovery round. Gated on the console module alone.
    /// </summary>
    public async Task<string> ScanAsync(CancellationToken ct = default)
    {
        // Scanning needs no automation switch and no payload; the module switch is its only gate.
        var cfg = await settings.CurrentAsync(ct);
        if (!cfg.Enabled)
        {
            logger.LogInformation("Bulut tarama komutu yok sayıldı: konsol modülü bu düğümde kapalı.");
            return "module_disabled";
        }

        var round = await discovery.RunRoundAsync(ct);
        logger.LogInformation("Bulut tarama komutu uygulandı: {Seen} konsol görüldü, {Added} yeni.",
            round.DevicesSeen, round.DevicesAdded);
        return "scanned";
    }

    /// <summary>
    /// Executes a cloud re-bind: attach a registered console to a table here, or detach it
    /// (<c>tableId</c> null/absent).
    ///
    /// <para>Gated on the console module being on. The payload names the console by its
    /// <c>hostId</c>, never by the cloud's primary key. Unknown hostIds / tables are logged no-ops,
    /// not errors.</para>
    /// </summary>
    public async Task<string> BindTableAsync(string? payloadJson, CancellationToken ct = default)
    {
        var request = ReadBindTable(payloadJson);
        if (request is null)
        {
            logger.LogWarning("Bulut masa bağlama komutu reddedildi: gövde çözümlenemedi.");
            return "invalid_payload";
        }

        var cfg = await settings.CurrentAsync(ct);
        if (!cfg.Enabled)
        {
            logger.LogInformation("Bulut masa bağlama komutu yok sayıldı: konsol modülü bu düğümde kapalı.");
            return "module_disabled";
        }

        var device = await db.Consoles.AsNoTracking().FirstOrDefaultAsync(c => c.HostId == request.HostId, ct);
        if (device is null)
        {
            logger.LogInformation("Bulut masa bağlama komutu yok sayıldı: {HostId} bu düğümde bilinmiyor.", request.HostId);
            return "unknown_host";
        }
        // Only a given table id is checked; a null id means detach and needs no lookup.
        if (request.TableId is { } tableId
            && !await db.Tables.AsNoTracking().AnyAsync(t => t.Id == tableId, ct))
        {
            logger.LogWarning("Bulut masa bağlama komutu reddedildi: {TableId} numaralı masa bu düğümde yok.", tableId);
            return "unknown_table";
        }

        // The console's current automation and wake-on-start flags are passed back unchanged, so a
        // re-bind moves the console without switching its automation on or off.
        await management.UpdateAutomationAsync(device.Id,
            new ConsoleAutomationUpdate(request.TableId, device.AutomationEnabled, device.WakeOnSessionStart), ct);
        logger.LogInformation("Bulut masa bağlama komutu uygulandı: {Console} → masa {TableId}.",
            device.HostName ?? device.HostId, request.TableId?.ToString() ?? "yok");
        // "bound" is returned for a detach as well; the log line shows "yok" when no table was
        // given.
        return "bound";
    }

    /// <summary>The 12–16 hex <c>hostId</c>, or <c>null</c> when the payload carries no usable one.</summary>
    private static string? ReadHostId(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            // The id is normalised before validation, so "aa:bb:cc:dd:ee:ff" passes as
            // "AABBCCDDEEFF" (12 hex characters).
            return document.RootElement.TryGetProperty("hostId", out var element)
                   && element.ValueKind == JsonValueKind.String
                   && Normalise(element.GetString()) is { } normalised
                   && IsHostId(normalised)
                ? normalised
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The bind-table body, or <c>null</c> when it is not deserializable.</summary>
    private static BindTableRequest? ReadBindTable(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            var root = document.RootElement;
            // A missing, non-string or non-hex hostId rejects the whole body, even when tableId is
            // valid.
            if (!root.TryGetProperty("hostId", out var hostIdElement) || hostIdElement.ValueKind != JsonValueKind.String
                || Normalise(hostIdElement.GetString()) is not { } hostId || !IsHostId(hostId))
            {
                return null;
            }

            // An absent property or a JSON null means "detach". Anything else must be a positive
            // integer or the payload is rejected.
            if (!root.TryGetProperty("tableId", out var tableIdElement) || tableIdElement.ValueKind == JsonValueKind.Null)
            {
                return new BindTableRequest(hostId, null);
            }

            // Non-numbers and fractions are refused, so "5" or 5.5 is rejected, as are 0 and
            // negative ids.
            return tableIdElement.ValueKind == JsonValueKind.Number
                   && tableIdElement.TryGetInt64(out var tableId) && tableId > 0
                ? new BindTableRequest(hostId, tableId)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>MAC form ("AA:BB.." / "AA-BB..") to the plain uppercase-hex row key.</summary>
    private static string Normalise(string? hostId)
        => string.IsNullOrWhiteSpace(hostId)
            ? string.Empty
            : hostId.Replace(":", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();

    /// <summary>Twelve to sixteen hex characters.</summary>
    private static bool IsHostId(string value)
        => value.Length is >= 12 and <= 16 && value.All(Uri.IsHexDigit);

    private sealed record BindTableRequest(string HostId, long? TableId);
}

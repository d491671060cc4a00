/*
 * Fetches the update manifest, picks a newer release for the configured channel, then downloads,
 * verifies and writes its package plus a JSON record into the stage directory that the install
 * side reads. Before downloading, DownloadAndStageAsync checks whether the staged package already
 * matches the release's version and SHA256 and still verifies. If it does, the download is skipped
 * and RefreshStagedRecordAsync only syncs the record's mandatory, signature and sourceRevision
 * fields. All paths come from one UpdateStagePaths instance, so the package, the record and
 * ReadStagedInfo must agree on the same directory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Hazırlık (stage) klasöründeki güncelleme paketini ve <c>update-info.json</c> kaydını denetleyen servis.
/// </summary>
public sealed class UpdateDownloadService
{
    // Upper bound on the size of a downloaded package.
    private const long MaxPackageBytes = 500L * 1024 * 1024;

    private readonly UpdateService _updates;
    private readonly IUpdateSignatureVerifier _signatureVerifier;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<UpdateDownloadService> _logger;
    private readonly UpdateStagePaths _paths;

    /// <summary>Hazırlanan paketin ve kaydının bulunduğu klasörün adı.</summary>
    public const string StageDirName = "update-staged";

    public UpdateDownloadService(
        UpdateService updates,
        IUpdateSignatureVerifier signatureVerifier,
        IHttpClientFactory httpFactory,
        IConfiguration configuration,
        ILogger<UpdateDownloadService> logger,
        UpdateStagePaths? stagePaths = null)
    {
        _updates = updates;
        _signatureVerifier = signatureVerifier;
        _httpFactory = httpFactory;
        _configuration = configuration;
        _logger = logger;
        // Without an explicit instance, the default stage paths are used, the same ones the static
        // ReadStagedInfo reads.
        _paths = stagePaths ?? UpdateStagePaths.Default;
    }

    /// <summary>
    /// Stage kaydındaki zorunluluk, imza ve kaynak sürüm alanlarını sürüm bilgisiyle eşitler;
    /// yalnız bir alan değiştiyse dosyayı yeniden yazar.
    /// </summary>
    private async Task RefreshStagedRecordAsync(UpdateRelease release, CancellationToken ct)
    {
        var path = _paths.StagedRecordPath;
        Dictionary<string, JsonElement>? fields = null;
        var changed = false;
        try
        {
            var text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text);
            if (fields is null)
            {
                return;
            }
            // A missing or non-true "mandatory" field counts as false, so a release with Mandatory
            // false and no stored field causes no rewrite.
            var present = fields.TryGetValue("mandatory", out var existing) &&
                existing.ValueKind == JsonValueKind.True;
            SetIfChanged("mandatory", release.Mandatory, present != release.Mandatory);
            // StoredString yields null for a missing or non-string field, so a null release value
            // against an absent field is treated as unchanged.
            SetIfChanged("signature", release.Signature, StoredString(fields, "signature") != release.Signature);
            SetIfChanged("sourceRevision", release.SourceRevision, StoredString(fields, "sourceRevision") != release.SourceRevision);
            if (!changed)
            {
                return;
            }
            // The whole dictionary is written back, so fields not touched here, such as
            // targetVersion, sha256 and sizeBytes, are kept as they were.
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(fields), ct).ConfigureAwait(false);
            _logger.LogInformation("Stage kaydı güncellendi: zorunlu={Mandatory}.", release.Mandatory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // IO and JSON failures are only logged; the old record stays on disk and the caller
            // still reports the package as staged.
            _logger.LogDebug("Stage kaydı güncellenemedi: {Error}", ex.Message);
        }

        void SetIfChanged<TValue>(string name, TValue value, bool differs)
        {
            if (!differs)
            {
                return;
            }
            // Only reached after the null check above, so fields is set here.
            fields![name] = JsonSerializer.SerializeToElement(value);
            changed = true;
        }
        static string? StoredString(Dictionary<string, JsonElement> fields, string name)
            => fields.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Stage'deki paket, sürümün beklediği hedef sürüm ve SHA256 ile aynı mı? Aynıysa paketin
    /// baytları ayrıca doğrulanır.
    /// </summary>
    private async Task<bool> StagedPackageMatchesAsync(string packagePath, UpdateRelease release, CancellationToken ct)
    {
        var staged = _paths.ReadStagedInfo();
        if (staged is null || !File.Exists(packagePath))
        {
            return false;
        }

        // The version must match exactly, while the hash is compared ignoring case, so uppercase
        // and lowercase hex digests of the same package match.
        if (!staged.Value.TryGetProperty("targetVersion", out var v) ||
            !string.Equals(v.GetString(), release.Version, StringComparison.Ordinal) ||
            !staged.Value.TryGetProperty("sha256", out var h) ||
            !string.Equals(h.GetString(), release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Matching record fields are not enough; the bytes on disk are checked again with the
            // same VerifyPackage used after a fresh download.
            var bytes = await File.ReadAllBytesAsync(packagePath, ct).ConfigureAwait(false);
            return _updates.VerifyPackage(bytes, release);
        }
        // IO faults only (vanished file, locked handle).
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("Stage'deki paket okunamadı, yeniden indirilecek: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads the manifest (Update:ManifestUrl), and when a newer release is offered downloads its
    /// package, verifies SHA256 and signature and stages it with its record for the installer.
    /// </summary>
    public async Task<UpdateStageResult> DownloadAndStageAsync(CancellationToken ct)
    {
        var current = typeof(UpdateDownloadService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var manifestUrl = _configuration["Update:ManifestUrl"];
        if (string.IsNullOrWhiteSpace(manifestUrl))
            return new UpdateStageResult(false, current, "Update:ManifestUrl yapılandırılmamış.");
        var http = _httpFactory.CreateClient(nameof(UpdateDownloadService));
        // Network and manifest parse errors are not caught here and reach the caller.
        var manifest = UpdateService.ParseManifest(await http.GetStringAsync(manifestUrl, ct).ConfigureAwait(false));
        var check = _updates.Check(manifest, current, _configuration["Update:Channel"] ?? "stable");
        // When nothing newer is offered, the result reports the check's target version or else the
        // current one, with the check's reason.
        if (!check.UpdateAvailable || check.Release is not { } release)
            return new UpdateStageResult(false, check.TargetVersion ?? current, check.Reason);
        // The reuse check comes before the size limit and download, so an already staged and
        // verified package costs no network traffic.
        if (await StagedPackageMatchesAsync(_paths.PackagePath, release, ct).ConfigureAwait(false))
        {
            await RefreshStagedRecordAsync(release, ct).ConfigureAwait(false);
            return new UpdateStageResult(true, release.Version, "Paket zaten hazır.", _paths.PackagePath, release.Mandatory);
        }
        // The manifest's declared size is checked before downloading; the actual byte count is
        // checked again below because it can differ from the declared one.
        if (release.SizeBytes > MaxPackageBytes)
            return new UpdateStageResult(false, release.Version, "Paket boyutu sınırı aşıyor.");
        var bytes = await http.GetByteArrayAsync(release.Url, ct).ConfigureAwait(false);
        if (bytes.LongLength > MaxPackageBytes || !_updates.VerifyPackage(bytes, release))
            return new UpdateStageResult(false, release.Version, "Paket doğrulanamadı (SHA256/imza).");
        // The package is written before its record, and the record stores the real downloaded
        // length rather than the manifest's size.
        Directory.CreateDirectory(_paths.StageDirectory);
        await File.WriteAllBytesAsync(_paths.PackagePath, bytes, ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(_paths.StagedRecordPath, JsonSerializer.Serialize(new
        {
            targetVersion = release.Version, sha256 = release.Sha256, sizeBytes = bytes.LongLength,
            signature = release.Signature, mandatory = release.Mandatory, sourceRevision = release.SourceRevision,
        }), ct).ConfigureAwait(false);
        _logger.LogInformation("Güncelleme paketi hazırlandı: v{Version}.", release.Version);
        return new UpdateStageResult(true, release.Version, "Paket hazırlandı.", _paths.PackagePath, release.Mandatory);
    }

    /// <summary>
    /// Varsayılan yollardaki <c>update-info.json</c> kaydını okur.
    /// </summary>
    public static JsonElement? ReadStagedInfo() => UpdateStagePaths.Default.ReadStagedInfo();
}

namespace RalteTor.Edge.Core;

/// <summary>
/// Owner-invoked install-now yolunun değerlendirme sonucu. UI engel durumunu
/// <see cref="BlockCode"/> ve <see cref="BlockMessage"/> alanlarından gösterir.
/// </summary>
public sealed record UpdateInstallReadiness(
    bool Staged,
    string? TargetVersion,
    bool Mandatory,
    string? SourceRevision,
    bool ServiceReady,
    string? BlockCode,
    string? BlockMessage,
    string? LogPath);

/// <summary>Owner-invoked install-now denemesinin sonucu (POST install-now).</summary>
/// <param name="Started">Script başlatıldı; servis birazdan kurulum sonrası
/// yeniden başlayacak.</param>
/// <param name="Code">Sonucu belirten kod; UI mesajını bu kod belirler.</param>
/// <param name="NeedsOpenSessionConsent">Açık oturum varken kuruluma devam etmek
/// için onay gerektiğini bildirir.</param>
public sealed record UpdateInstallNowResult(
    bool Started,
    string Code,
    string Message,
    string? TargetVersion,
    string? LogPath,
    bool NeedsOpenSessionConsent);

/*
 * Decides whether the silent automatic install should run now, as a pure function of flags
 * gathered by the caller. Decide checks the flags in a fixed order and returns the first refusal,
 * or Ready when none applies. The order sets which reason wins: with the register UI open and no
 * apply script, for example, the result is KasaUiOpen, not ApplyScriptMissing. Each decision also
 * says whether the outcome should be journaled.
 */
namespace RalteTor.Edge.Core;

/// <summary>
/// Otomatik (sessiz) kurulumun şimdi yapılıp yapılmayacağına karar veren saf karar katmanı.
/// </summary>
public sealed record UpdateInstallContext(
    bool AutoInstall,
    bool Elevated,
    bool AttemptsLeft,
    bool AttemptedThisRun,
    bool AttemptMarkerPresent,
    bool KasaUiRunning,
    bool ApplyScriptFound,
    bool Mandatory,
    bool InstallRunning = false);

/// <summary>
/// Install is true only for Ready. Journal is true for the configuration, elevation, open-UI and
/// missing-script refusals, and false for running, exhausted, already-attempted and Ready.
/// </summary>
public sealed record UpdateInstallDecision(bool Install, string ReasonCode, string Message, bool Journal);

public static class UpdateInstallPolicy
{
    public const string Ready = "ready";
    public const string AutoInstallOff = "auto-install-off";
    public const string NotElevated = "not-elevated";
    public const string AttemptsExhausted = "attempts-exhausted";
    public const string AlreadyAttempted = "already-attempted";
    public const string KasaUiOpen = "kasa-ui-open";
    public const string KasaUiOpenMandatory = "kasa-ui-open-mandatory";
    public const string ApplyScriptMissing = "apply-script-missing";
    public const string InstallRunning = "install-running";

    public static UpdateInstallDecision Decide(UpdateInstallContext context)
    {
        if (!context.AutoInstall)
            return new UpdateInstallDecision(false, AutoInstallOff, "Otomatik kurulum yapılandırmayla kapalı (Update:AutoInstall=false).", Journal: true);
        if (!context.Elevated)
            return new UpdateInstallDecision(false, NotElevated, "Yönetici yetkisi yok; paket uygulamadaki güncelleme düğmesiyle kurulabilir.", Journal: true);
        // Checked before the attempt limits, so a running install reports install-running even
        // when no attempts are left.
        if (context.InstallRunning)
            return new UpdateInstallDecision(false, InstallRunning, "Kurulum sürüyor; sonucu kurulum betiği yazacak.", Journal: false);
        if (!context.AttemptsLeft)
            return new UpdateInstallDecision(false, AttemptsExhausted, "Otomatik kurulum durduruldu (3 deneme tutmadı); elle kurulum gerekli.", Journal: false);
        // A repeat within this run and a leftover attempt marker both yield AlreadyAttempted; only
        // the message differs.
        if (context.AttemptedThisRun)
            return new UpdateInstallDecision(false, AlreadyAttempted, "Bu servis koşumunda zaten denendi; sonraki açılışta tekrar denenecek.", Journal: false);
        if (context.AttemptMarkerPresent)
            return new UpdateInstallDecision(false, AlreadyAttempted, "Kurulum daha önce denenmiş ve sonucu kapanmamış; elle kontrol gerekli.", Journal: false);
        // An open register UI always blocks the silent install; Mandatory only changes the code to
        // KasaUiOpenMandatory, whose message says the update waits for cashier consent.
        if (context.KasaUiRunning)
        {
            if (!context.Mandatory)
                return new UpdateInstallDecision(false, KasaUiOpen, "Kasa uygulaması açık; kurulum uygulama kapanınca ya da 'Kur' düğmesiyle yapılacak.", Journal: true);
            return new UpdateInstallDecision(false, KasaUiOpenMandatory, "ZORUNLU güncelleme hazır; kasa uygulaması açık olduğu için kurulum kasiyer onayını bekliyor.", Journal: true);
        }
        if (!context.ApplyScriptFound)
            return new UpdateInstallDecision(false, ApplyScriptMissing, "apply-staged-update.ps1 bulunamadı.", Journal: true);

        // Reached only when every earlier check passed; Mandatory changes just the message.
        return new UpdateInstallDecision(true, Ready, context.Mandatory ? "Zorunlu güncelleme kuruluyor." : "Güncelleme kuruluyor.", Journal: false);
    }
}

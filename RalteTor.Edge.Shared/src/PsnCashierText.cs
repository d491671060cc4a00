namespace RalteTor.Edge.Shared;

using System;

/// <summary>
/// The PSN cashier widget's fixed Turkish wording and small pure policies, shared by the login
/// microfrontend copies (local kasa and online panel) so every copy shows identical text.
/// </summary>
public static class PsnCashierText
{
    /// <summary>How long a revealed secret stays visible before the box hides it again.</summary>
    public static readonly TimeSpan RevealVisibleFor = TimeSpan.FromSeconds(30);

    /// <summary>How long a copied secret stays on the clipboard before the clearing timer runs.</summary>
    public static readonly TimeSpan ClipboardClearAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shown for a 400 reply from the reveal call.
    /// </summary>
    public const string ReasonTooShort = "En az 3 karakterlik bir gerekçe yazın.";
    public const string ReasonTooShortTitle = "Gerekçe gerekli";
    /// <summary>
    /// Shown when the stored secret cannot be decrypted on this machine; the account must be
    /// re-entered.
    /// </summary>
    public const string NeedsReentry = "Bu hesabın şifresi bu makinede çözülemedi"
        + " (farklı bir makineden aktarılmış olabilir). Hesabı düzenleyip yeni bir şifre girin.";
    public const string NeedsReentryTitle = "Yeniden giriş gerekli";
    public const string AccountNotFound = "PSN hesabı bulunamadı. Listeyi yenileyin.";
    public const string RevealFailed = "Şifre çözülemedi. Yeniden deneyin.";

    /// <summary>The eye button's fallback text for a client-side/network failure — distinct from
    /// <see cref="RevealFailed"/>, the service's own failure wording, so an unreachable session and an
    /// unreadable secret never read identically.</summary>
    public const string RevealUnreachable = "Şifre şu an gösterilemiyor. Bağlantınızı kontrol edip yeniden deneyin.";

    /// <summary>The editor's network failure banner: the save did not succeed.</summary>
    public const string SaveUnreachable = "Hesap kaydedilemedi. Bağlantınızı kontrol edip yeniden deneyin.";

    /// <summary>The list's delete failure banner: the delete did not succeed.</summary>
    public const string DeleteUnreachable = "Hesap silinemedi. Bağlantınızı kontrol edip yeniden deneyin.";

    /// <summary>
    /// Maps a reveal failure status to text: 400 is a too-short reason, 404 a missing account, and
    /// anything else the generic failure.
    /// </summary>
    public static string RevealFailure(int httpStatus) => httpStatus switch
    {
        400 => ReasonTooShort,
        404 => AccountNotFound,
        _ => RevealFailed
    };

    /// <summary>The eye button's tooltip for the current disclosure state.</summary>
    public static string EyeTooltip(bool isRevealed) => isRevealed ? "Şifreyi gizle" : "Şifreyi göster";

    /// <summary>
    /// Whether the clipboard clearing timer may clear the clipboard: only when the clipboard still
    /// holds exactly the copied value; an empty copied value cannot authorise a clear.
    /// </summary>
    public static bool ShouldClearClipboard(string? clipboardText, string? copiedSecret)
        => !string.IsNullOrEmpty(copiedSecret)
            && string.Equals(clipboardText, copiedSecret, StringComparison.Ordinal);
}

/*
 * Builds Turkish guidance texts for actions that an approver with an approval code must confirm.
 * Static texts explain the rule in settings and at the prompt. An instance remembers which of the
 * given approvers were reported as lacking a code, with CodeNotSet adding to that set and
 * CodeWasSet removing from it. canSetHere decides whether instructions point to a button here or
 * to the panel settings.
 */
namespace RalteTor.Edge.Shared;

public sealed class ApprovalCodeGuidance
{
   private readonly HashSet<long> _approverIds;
   private readonly bool _canSetHere;
   private readonly HashSet<long> _approversWithoutCode = new();

   public ApprovalCodeGuidance(IEnumerable<long> approverIds, bool canSetHere)
   {
      _approverIds = new HashSet<long>(approverIds);
      _canSetHere = canSetHere;
   }

   public static string SettingsHelp =>
      "Ayar değişikliği internet ister ve onay kodu olan bir yetkili onaylar. "
      + "Kodu olmayan yetkili, onay ekranındaki \"Onay kodum yok — belirle\" ile "
      + "panel hesap şifresiyle kod belirler. " + ForgotPasswordHint;

   public static string PromptInfo(bool canSetHere) => canSetHere
      ? "Kod kasada saklanmaz, bulutta doğrulanır. Onay kodu henüz tanımlı değilse "
        + "\"Onay kodum yok — belirle\" ile belirlenir; bunun için kişinin panel hesap "
        + "şifresi (e-posta ile panele girerken kullandığı şifre) gerekir. " + ForgotPasswordHint
      : "Kod kasada saklanmaz, bulutta doğrulanır. Onay kodu henüz tanımlı değilse "
        + "kişi panelde Ayarlar → Onay kodu bölümünden, panel hesap şifresiyle belirler. "
        + ForgotPasswordHint;

   public string CodeNotSet(long approverId, string approverName)
   {
      _approversWithoutCode.Add(approverId);
      // Once every known approver has been reported without a code, the message says none of them
      // has one. With an empty approver list, IsSubsetOf is always true, so that message appears
      // from the first call.
      string who = _approverIds.IsSubsetOf(_approversWithoutCode)
         ? "Onay verebilecek yetkililerin hiçbirinde henüz onay kodu tanımlı değil."
         : approverName + " için henüz onay kodu tanımlı değil.";
      return who + " " + HowToSet;
   }

   public void CodeWasSet(long approverId) => _approversWithoutCode.Remove(approverId);

   private string HowToSet => _canSetHere
      ? "\"Onay kodum yok — belirle\" düğmesine basın; kişinin panel hesap şifresi istenir. "
        + ForgotPasswordHint
      : "Kod panelde Ayarlar → Onay kodu bölümünden, kişinin panel hesap şifresiyle "
        + "belirlenir. " + ForgotPasswordHint;

   private static string ForgotPasswordHint =>
      "Şifre bilinmiyorsa " + ManagementPanelLink.ForgotPasswordAddress
      + " adresinden \"Şifremi unuttum\" ile yenilenir.";
}

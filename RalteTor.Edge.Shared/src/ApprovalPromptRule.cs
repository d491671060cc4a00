/*
 * Pure rules for whether an approval prompt appears, given the business switch, the kind of prompt
 * site and whether the actor holds the permission. Also holds the texts and markers used when a
 * prompt is skipped.
 */
using System.Text.Json;

namespace RalteTor.Edge.Shared;

public static class ApprovalPromptRule
{
   public const string StatusKey = "approvalPromptsEnabled";

   public const string Via = "approvals_off";

   public const string Marker = "onay sorulmadı — işletme ayarı";

   public const string ApproverLabel = "onay sorulmadı — işletme ayarı";

   public const string LacksPermissionNote =
      "Bu işlem için yetkiniz yok. Sürekli sorulmaması için rolünüze bu yetki verilebilir "
      + "(Ayarlar → Personel & Yetkiler).";

   /// <summary>
   /// These sites ask regardless of the business switch or the actor's permission.
   /// </summary>
   public static bool AlwaysAsks(ApprovalPromptSite site) => site
      is ApprovalPromptSite.StartTimeCorrection
      or ApprovalPromptSite.ShiftHandover
      or ApprovalPromptSite.InputError
      or ApprovalPromptSite.Mistake
      or ApprovalPromptSite.BusinessPolicyBlock;

   public static bool ShouldPrompt(
      bool approvalPromptsEnabled,
      ApprovalPromptSite site,
      bool holdsPermission) =>
      approvalPromptsEnabled || AlwaysAsks(site) || !holdsPermission;

   /// <summary>
   /// The note shows exactly when ShouldPrompt is true only because the actor lacks the permission.
   /// </summary>
   public static bool ShowsLacksPermissionNote(
      bool approvalPromptsEnabled,
      ApprovalPromptSite site,
      bool holdsPermission) =>
      !approvalPromptsEnabled && !AlwaysAsks(site) && !holdsPermission;

   public static bool TriesWithoutApproval(bool approvalPromptsEnabled, ApprovalPromptSite site) =>
      !approvalPromptsEnabled && !AlwaysAsks(site);

   /// <summary>
   /// Prompts count as enabled unless the key holds JSON false. A missing key, a non-object or the
   /// string "false" all give true.
   /// </summary>
   public static bool FromStatus(JsonElement status) =>
      status.ValueKind != JsonValueKind.Object
      || !status.TryGetProperty(StatusKey, out var prompts)
      || prompts.ValueKind != JsonValueKind.False;
}

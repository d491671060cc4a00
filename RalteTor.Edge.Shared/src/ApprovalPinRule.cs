/*
 * Decides whether a guarded action needs an approver's PIN. The actor's station permissions are
 * matched against the permissions that can sign for the action, and the business policy may waive
 * the prompt for holders. Resolve asks for a PIN only when it is still needed.
 */
namespace RalteTor.Edge.Shared;

public sealed record ApprovalPinOutcome(bool Proceed, string? ManagerPin = null);

public static class ApprovalPinRule
{
   public static IReadOnlyList<string> SignerPermissions(ApprovalAction action) => action switch
   {
      // A forced undo of payments is the customer delete (with its debts), which Core checks as CustomerDelete.
      ApprovalAction.CustomerDelete or ApprovalAction.ForceUndoPayment => new[] { "wallet.adjust" },
      ApprovalAction.CatalogDelete => new[] { "catalog.manage" },
      ApprovalAction.SessionReopen => new[] { "session.reopen" },
      ApprovalAction.LongOpenSession => new[] { "session.discount", "session.free" },
      ApprovalAction.TimeLimitBelowPrepaid => new[] { "session.edit_start", "session.refund" },
      _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
   };

   /// <summary>
   /// Only a permission holder can skip the prompt, and only when prompts are off business-wide or
   /// off for this action.
   /// </summary>
   public static bool Waived(
      ApprovalPolicyDto policy,
      ApprovalAction action,
      bool actorHoldsPermission) =>
      actorHoldsPermission && (!policy.ApprovalPromptsEnabled || !policy.RequiresApproverPin(action));

   /// <summary>
   /// Holding any one of the signer permissions counts. An unmapped action throws before the policy
   /// is read.
   /// </summary>
   public static bool NeedsApproverPin(
      ApprovalPolicyDto policy,
      StationPermissions permissions,
      ApprovalAction action) =>
      !Waived(policy, action, SignerPermissions(action).Any(permissions.Can));

   public static bool NeedsReopenApproverPin(
      ApprovalPolicyDto policy,
      StationPermissions permissions) =>
      NeedsApproverPin(policy, permissions, ApprovalAction.SessionReopen);

   public static ApprovalPinOutcome Resolve(
      ApprovalPolicyDto policy,
      StationPermissions permissions,
      ApprovalAction action,
      Func<string?> askApproverPin)
   {
      if (!NeedsApproverPin(policy, permissions, action))
         return new ApprovalPinOutcome(true);

      string? pin = askApproverPin();
      // A null answer stops the action. Any other string goes on as the manager PIN.
      return pin is null ? new ApprovalPinOutcome(false) : new ApprovalPinOutcome(true, pin);
   }
}

/*
 * Holds the per-action approval switches and PIN length read as web-style JSON. Omitted values
 * default to asking, and AlwaysAsk is that all-default instance.
 */
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

public sealed record ApprovalPolicyDto(
   bool CustomerDelete = true,
   bool CatalogDelete = true,
   bool SessionReopen = true,
   bool LongOpenSession = true,
   bool TimeLimitBelowPrepaid = true,
   int PinMaxDigits = 4,
   bool ApprovalPromptsEnabled = true)
{
   public static ApprovalPolicyDto AlwaysAsk { get; } = new();

   [JsonIgnore]
   public StaffPinLength PinLength => StaffPinLengths.FromMaxDigits(PinMaxDigits);

   /// <summary>
   /// Actions without a switch of their own, such as ForceUndoPayment, fall to the default arm and
   /// require a PIN.
   /// </summary>
   public bool RequiresApproverPin(ApprovalAction action) => action switch
   {
      ApprovalAction.CustomerDelete => CustomerDelete,
      ApprovalAction.CatalogDelete => CatalogDelete,
      ApprovalAction.SessionReopen => SessionReopen,
      ApprovalAction.LongOpenSession => LongOpenSession,
      ApprovalAction.TimeLimitBelowPrepaid => TimeLimitBelowPrepaid,
      _ => true
   };
}

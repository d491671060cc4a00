namespace RalteTor.Edge.Shared;

/// <summary>The place that shows an approval prompt.</summary>
public enum ApprovalPromptSite
{
    StartTimeCorrection, ShiftHandover, InputError, Mistake, BusinessPolicyBlock,
    FreeClose, LongOpenProceed, LoyaltyPolicyChange, LoyaltyProgramSave, VisitDiscountProgramSave,
    MasaSiparis, TableStatus, WalletTopup, WalletRefund, WalletRevert,
}

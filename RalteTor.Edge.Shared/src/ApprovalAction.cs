namespace RalteTor.Edge.Shared;

/// <summary>An action that may need an approver PIN; the first five have a policy flag.</summary>
public enum ApprovalAction
{
    CustomerDelete, CatalogDelete, SessionReopen, LongOpenSession, TimeLimitBelowPrepaid,
    ForceUndoPayment, ManagerOverride, SessionTransfer, SessionEdit,
    ReopenSession = SessionReopen, Reopen = SessionReopen,
    LongOpenClose = LongOpenSession, LongOpenProceed = LongOpenSession,
    ExtendTimeLimit = TimeLimitBelowPrepaid, TimeLimitChange = TimeLimitBelowPrepaid,
}

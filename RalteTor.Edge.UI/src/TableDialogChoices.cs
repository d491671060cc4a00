namespace RalteTor.Edge.UI;

/// <summary>What dropping a session on an occupied table does.</summary>
internal enum OccupiedTableAction
{
    Cancel,
    Merge,
    Swap,
}

/// <summary>The cashier's answer about a session left open unusually long.</summary>
internal enum LongOpenSessionDecision
{
    Cancel,
    Proceed,
    CancelSession,
}

/// <summary>Why a table is opened from its tile.</summary>
internal enum AutoOpenTriggerType
{
    Cashier,
    CashierRequest,
}

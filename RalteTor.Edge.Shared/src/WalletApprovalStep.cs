namespace RalteTor.Edge.Shared;

/// <summary>The next step for a wallet action.</summary>
public enum WalletApprovalStep
{
    Proceed, AskApproverPin, NotPermitted,
}

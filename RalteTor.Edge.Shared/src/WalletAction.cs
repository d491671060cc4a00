namespace RalteTor.Edge.Shared;

/// <summary>A wallet action gated by permission.</summary>
public enum WalletAction
{
    TopUp, BalanceAdjust, PointsAdjust,
    Topup = TopUp, Credit = TopUp, Adjust = BalanceAdjust, Decrease = BalanceAdjust, Debit = BalanceAdjust,
}

namespace RalteTor.Edge.Shared;

/// <summary>The result of one PIN pad key.</summary>
public enum PinPadOutcome
{
    Ignored, Changed, Submit, Rejected, Cancel, Updated = Changed, TooShort = Rejected,
}

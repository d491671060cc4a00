namespace RalteTor.Edge.UI;

public partial class PinDialog
{
    /// <summary>What an approver's own PIN prompt hands back: who approved, and the PIN entered.</summary>
    public sealed record ElevationModalResult(long ApproverId, string Pin);
}

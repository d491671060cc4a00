namespace RalteTor.Edge.Shared;

/// <summary>Which exit a start time correction took.</summary>
public enum StartTimeCorrectionStatus
{
    Cancelled, Rejected, Corrected, Neutral = Cancelled, Error = Rejected,
}

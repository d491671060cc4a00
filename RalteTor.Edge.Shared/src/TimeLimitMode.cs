namespace RalteTor.Edge.Shared;

/// <summary>How a session time limit is set: by minutes, by amount, or none.</summary>
public enum TimeLimitMode
{
    Duration, Amount, Unlimited, CmpOverride,
    Hourly = Duration, Plan = Duration, AddMinutes = Duration, ByAmount = Amount, Prepaid = Amount,
}

namespace RalteTor.Edge.Shared;

/// <summary>What raised an alarm sound.</summary>
public enum AlarmTrigger
{
    Expired, ExpiredRepeat, FiveMinutesLeft, CustomerRequest,
    NewlyExpired = Expired, PendingOverdue = ExpiredRepeat, ExpiringSoon = FiveMinutesLeft,
}

namespace RalteTor.Edge.Shared;

/// <summary>How much of the activity feed is shown.</summary>
public enum FeedPrivacyMode
{
    ShowAmounts, EventsOnly, Hidden, Separated = ShowAmounts,
}

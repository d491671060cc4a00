namespace RalteTor.Edge.Agent.Protocol;

/// Unlocks the kiosk for a session.
public sealed record UnlockCommand(string CommandId, long SessionId, int RemainingSeconds);

/// Live countdown of the remaining session time.
public sealed record CountdownUpdate(int RemainingSeconds);

/// OS power action.
public sealed record PowerCommand(string CommandId, string Action);

/// Message to display to the player.
public sealed record ShowMessageCommand(string CommandId, string Text);

namespace RalteTor.Edge.Shared;

/// <summary>The state of one quick-action button: enabled/disabled plus its hover tip.</summary>
public sealed record QuickActionButtonState(bool IsEnabled, string ToolTip);

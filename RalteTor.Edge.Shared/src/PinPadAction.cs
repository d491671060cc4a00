namespace RalteTor.Edge.Shared;

/// <summary>What one PIN pad key does.</summary>
public enum PinPadAction
{
    None, Digit, Backspace, Submit, Cancel, Paste, Ignore = None,
}

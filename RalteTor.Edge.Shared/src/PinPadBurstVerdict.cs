namespace RalteTor.Edge.Shared;

/// <summary>What to do with a key press, judged by its gap to the last one.</summary>
public enum PinPadBurstVerdict
{
    Accept, Ignore, DropSequence, Swallow = Ignore, Clear = DropSequence, Cancel = DropSequence,
}

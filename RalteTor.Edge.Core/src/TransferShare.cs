namespace RalteTor.Edge.Core;

/// <summary>
/// Kaynak (devir eden) seans ile hedef seans arasında ayrılan net devir payı.
/// </summary>
public readonly record struct TransferShare(
    long SourceSessionId,
    long TargetSessionId,
    decimal NetShare,
    decimal OwnGross = 0m);

namespace RalteTor.Edge.Core;

/// <summary>What an assistant question is about, as LocalAiProvider.DetectIntent reads it.</summary>
public enum AiIntent
{
    Unknown,
    Revenue,
    Occupancy,
    Products,
    Stock,
    Period,
    Suspicious,
}

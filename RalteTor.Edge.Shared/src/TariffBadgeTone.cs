namespace RalteTor.Edge.Shared;

/// <summary>The colour tone of a list badge.</summary>
public enum TariffBadgeTone
{
    Muted, Info, Warn, Danger,
}

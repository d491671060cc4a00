namespace RalteTor.Edge.UI;

/// <summary>What SessionEditDialog changes on an open session.</summary>
public enum SessionEditMode
{
    Tariff,
    StartTime,
}

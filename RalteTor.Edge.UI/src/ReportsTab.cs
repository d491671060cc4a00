namespace RalteTor.Edge.UI;

/// <summary>The tab ReportsWindow opens on.</summary>
public enum ReportsTab
{
    Summary,
    Sessions,
}

namespace RalteTor.Edge.UI;

/// <summary>The tabs of the selected table's side panel.</summary>
internal enum DetailTab
{
    Orders,
    Timeline,
    History,
    Detail,
}

/// <summary>How the table floor is drawn.</summary>
internal enum TableFloorViewMode
{
    Grid,
    List,
    Classic,
}

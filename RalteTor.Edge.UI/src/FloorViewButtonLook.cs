using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>The floor-view button's own size and placement, captured before it is moved between hosts.</summary>
internal sealed record FloorViewButtonLook(double Height, Thickness Margin, Thickness Padding,
    HorizontalAlignment Horizontal, VerticalAlignment Vertical);

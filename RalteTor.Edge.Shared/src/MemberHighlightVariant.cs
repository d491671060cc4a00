namespace RalteTor.Edge.Shared;

/// <summary>How a member's table is highlighted.</summary>
public enum MemberHighlightVariant
{
    GoldFrame, GlowOnly, GoldFill, CornerBadge,
}

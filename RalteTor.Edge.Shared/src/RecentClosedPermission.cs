namespace RalteTor.Edge.Shared;

using System;

/// <summary>Shared admission metadata for the dashboard's recent-closed rows.</summary>
public static class RecentClosedPermission
{
    /// <summary>
    /// The most recent-closed rows ever served; requests are clamped to 1 through 20.
    /// </summary>
    public const int Limit = 20;

    /// <summary>The permissions, any one of which admits the recent-closed rows.</summary>
    public static readonly string[] AnyOf = ["reports.view", "session.close", "session.refund"];

    public static int ClampLimit(int limit) => Math.Clamp(limit, 1, Limit);
}

using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Api.Filters;

/// <summary>
/// The feature endpoints' view of the acting station: its permissions, the approvals it may
/// sign and the table sections it covers, all read from the session the auth gate stored.
/// </summary>
public static class EndpointFilters
{
    /// <summary>The actor's role holds the permission.</summary>
    public static bool HasAuthority(this HttpContext ctx, string permission) => global::Program.HasPermission(ctx, permission);

    /// <summary>The actor's role stands in for the manager PIN on this permission.</summary>
    public static bool ManagerOverrideFor(this HttpContext ctx, string permission) => global::Program.PermissionGrant(ctx, permission);

    /// <summary>The actor may sign this approval, so the approval policy may waive the PIN.</summary>
    public static bool ManagerOverrideFor(this HttpContext ctx, ApprovalAction action) => global::Program.ApprovalGrant(ctx, action);

    /// <summary>The table sections the actor may touch.</summary>
    public static ReportScope SectionScope(HttpContext ctx) => global::Program.StationSectionScope(ctx);

    public static IResult SectionForbidden() => global::Program.SectionForbidden();
}

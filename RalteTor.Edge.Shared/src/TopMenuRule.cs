namespace RalteTor.Edge.Shared;

// One top-menu entry's gate: the permission text shown to staff, the check itself, and the module that must be on.
public sealed record TopMenuRule(string Permission, Func<StationPermissions, bool> Allows, TillModule? Module = null);

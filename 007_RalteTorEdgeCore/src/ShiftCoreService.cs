using RalteTor.Edge.Data.Entities;
using RalteTor.Edge.Data.Shifts;
using RalteTor.Edge.Shared.Orders;
using RalteTor.Edge.Sync.Events;

namespace RalteTor.Edge.Core
{
    public sealed record OpenShiftRequest(string OpenedBy, decimal OpeningFloat);

    /// <summary>
    /// Closes out the counted cash and opens for the incoming staff member with their own float;
    /// IncomingPin may be omitted.
    /// </summary>
    public sealed record ShiftHandoverRequest(
        decimal CountedCash, string IncomingName, decimal OpeningFloat,
        string? IncomingPin = null);

    /// <summary>
    /// Type and Note are free text; MutationId is optional and defaults to null.
    /// </summary>
    public sealed record CashMovementRequest(
        decimal Amount, string Type, string Note,
        string? MutationId = null);

    public sealed record CloseShiftRequest(decimal CountedCash);
}

namespace RalteTor.Edge.UI;

// Request bodies the till posts to Core; property names are the JSON names Core binds.

/// <summary>POST /api/local/sessions/{id}/move: the target (free) table.</summary>
internal sealed record MoveSessionRequest(long TableId, string? ManagerPin = null);

/// <summary>POST /api/local/sessions/{id}/transfer-to: merge into the target table's session.</summary>
internal sealed record TransferSessionRequest(long TargetSessionId, string? ManagerPin = null);

/// <summary>POST /api/local/sessions/{id}/swap: exchange with the target session; both table ids are checked.</summary>
internal sealed record SwapSessionsRequest(long TargetId, long ExpectedSourceTableId, long ExpectedTargetTableId);

/// <summary>POST /api/local/shifts/{id}/handover.</summary>
internal sealed record HandoverShiftRequest(decimal CountedCash, string IncomingName, string? IncomingPin, decimal OpeningFloat);

/// <summary>POST /api/local/customers/{id}/topup.</summary>
internal sealed record TopupRequest(decimal Amount, string Method, string? ManagerPin, string? IdempotencyKey = null);

/// <summary>POST /api/local/customers/{id}/adjust.</summary>
internal sealed record AdjustBalanceRequest(decimal Delta, string Reason, string? ManagerPin, string? IdempotencyKey = null);

/// <summary>POST /api/local/stock/adjust: the counted quantity.</summary>
internal sealed record AdjustStockRequest(long ProductId, decimal NewQuantity, string Reason, string? MutationId = null);

/// <summary>POST /api/local/stock/entry: goods received.</summary>
internal sealed record StockEntryRequest(long ProductId, decimal Quantity, decimal? UnitCost, string? MutationId = null);

/// <summary>POST /api/local/settings: changed keys and their new values.</summary>
internal sealed record SettingsPatchRequest(IReadOnlyDictionary<string, object> Changes);

/// <summary>Where a typed start time stands against the session's own clock.</summary>
internal enum TimeBasis
{
    WithinSession,
    OutsideSessionOverride,
}

/// <summary>A corrected start time typed by the cashier (Core binds StartedAt and ManagerPin).</summary>
internal sealed record TypedSessionStartRequest(DateTimeOffset StartedAt, TimeBasis Basis, string? ManagerPin = null);

namespace RalteTor.Edge.Shared;

/// <summary>
/// Resposta ao pedido de ticket de nivel maior: ok + ticket bruto, ou erro.
/// </summary>
public sealed record PanelTicketResult(bool Ok, string? Ticket, string? Error);

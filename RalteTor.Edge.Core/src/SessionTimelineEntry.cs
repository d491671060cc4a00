namespace RalteTor.Edge.Core;

/// <summary>
/// Linha do histórico da sessão (Admin Desktop). Misto
/// cronológico de Movimentação (eventos operacionais — Iniciar, Finalizar,
/// TrocarMesa) e Consumo (itens lançados), em ordem ascendente de
/// <paramref name="At"/>. Sem PII além de UserName.
/// </summary>
public sealed record SessionTimelineEntry(
    DateTimeOffset At,
    string Kind,
    string Text,
    decimal? Amount,
    string UserName,
    string? Via = null,
    string? PayloadJson = null);

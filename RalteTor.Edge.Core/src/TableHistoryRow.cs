namespace RalteTor.Edge.Core;

/// <summary>
/// Linha da grade de histórico de uma mesa (By Table, Admin Desktop).
/// Uma linha = uma sessão de liquidação já
/// encerrada. Todos os campos vêm de colunas já persistidas ou derivados
/// para exibição — a sessão-mãe fechada cria registro imutável em
/// dbo.sessions com payment_method, discount_amount, paid_amount e
/// closed_by/closed_at; total é total_amount da sessão.
/// </summary>
/// <param name="SessionId">Id da sessão-mãe.</param>
/// <param name="StartedAt">Entrada (UTC).</param>
/// <param name="EndedAt">Saída (UTC), null quando a sessão está viva.</param>
/// <param name="DurationMinutes">Tempo total (pausas descontadas).</param>
/// <param name="TotalAmount">Total original da sessão.</param>
/// <param name="DiscountAmount">Descontado.</param>
/// <param name="PaidAmount">Pago ao final.</param>
/// <param name="PaymentMethod">Método de pagamento (enum inglês); null quando não confirmado.</param>
/// <param name="IsFree">Liquidação via Sessão Livre (total=0/paid=0, sem armazenar o texto do motivo).</param>
/// <param name="ClosedBy">Responsável pela saída.</param>
/// <param name="IsRefunded">Estornado (estado derivado; ingênuo via MarkRefunded / Timeline JSON → WS).</param>
/// <param name="IsCancelled">Cancelado (ingênuo via MarkCancelled / Timeline JSON → WS).</param>
/// <param name="FreeAmount">Concessão livre aplicada (SUM payment_free_transfers); zero quando nenhuma.</param>
public sealed record TableHistoryRow(
    long SessionId,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int DurationMinutes,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal PaidAmount,
    string? PaymentMethod,
    bool IsFree,
    string ClosedBy,
    bool IsRefunded = false,
    bool IsCancelled = false,
    decimal FreeAmount = 0m);

/// <summary>
/// Página do histórico de uma mesa específica. <paramref name="NextBefore"/>
/// é o cursor (ISO8601 UTC) do "Carregar mais" — primeira linha da página
/// corrente — ou null quando não há mais linhas.
/// </summary>
public sealed record TableHistoryPage(
    long TableId,
    string TableName,
    IReadOnlyList<TableHistoryRow> Items,
    string? NextBefore);

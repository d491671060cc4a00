namespace RalteTor.Edge.Core;

/// <summary>
/// Gatilho <b>best-effort</b> de um pull de config imediato. Quem atende o sinal
/// o consome com <see cref="TryTake"/>. Sem garantia de entrega nem de tempo.
/// </summary>
public sealed class ConfigPullRequest
{
    /// <summary>
    /// Only 0 or 1; several Request calls before a TryTake collapse into one pending pull.
    /// </summary>
    private int _requested;

    /// <summary>
    /// Atomic set, so concurrent requesters never lose the flag nor race with TryTake.
    /// </summary>
    public void Request() => Interlocked.Exchange(ref _requested, 1);

    /// <summary>Consome o sinal pendente (1→0). True se havia um pedido a atender.</summary>
    public bool TryTake() => Interlocked.Exchange(ref _requested, 0) == 1;
}

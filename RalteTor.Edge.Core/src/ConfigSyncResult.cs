namespace RalteTor.Edge.Core;

/// <summary>
/// Resultado de um ciclo de pull de config: aplicado (contagens)
/// ou não modificado (<see cref="NotModified"/>). <see cref="ETag"/> é o validador
/// retornado pelo servidor.
/// </summary>
public sealed record ConfigSyncResult(
    bool NotModified,
    string? ETag,
    int Tables,
    int Tariffs,
    int Products,
    int Customers,
    int Devices,
    DateTimeOffset PulledAt);

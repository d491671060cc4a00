namespace RalteTor.Edge.Core;

/// <summary>Resultado do envio de um lote: quantos foram enviados, quantos OK e quantos falharam.</summary>
public sealed record SyncResult(
    int Pushed, int Ok, int Failed, long? BatchId,
    bool ResetPending = false,
    bool AuthInvalid = false
);

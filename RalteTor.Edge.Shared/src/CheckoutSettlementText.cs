namespace RalteTor.Edge.Shared;

/// <summary>Checkout ekranının ödeme durumu metinleri.</summary>
public sealed record CheckoutSettlementText(
    bool Settled,
    string RemainingLabel,
    decimal RemainingAmount,
    string SettledMessage,
    string ConfirmText);

namespace RalteTor.Edge.Core;

/// <summary>
/// Ödül kredisinden düşüş KABUL EDİLMEDİ; <see cref="Code"/> reddin kodudur.
/// </summary>
public sealed class PrizePaymentRefusedException : InvalidOperationException
{
    public PrizePaymentRefusedException(string message, string code) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Code carries the refusal code separately from the message, for callers that branch on it.
    /// </summary>
    public string Code { get; }
}

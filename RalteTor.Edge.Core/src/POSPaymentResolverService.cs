namespace RalteTor.Edge.Core;

/// <summary>
/// Resolves the payment method of a counter sale; routing is done by PaymentRouter.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class POSPaymentResolverService
{
}

namespace RalteTor.Edge.Core;

/// <summary>
/// Session payments; routing is done by PaymentRouter and SessionService.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class SessionPaymentService
{
}

namespace RalteTor.Edge.Core;

/// <summary>
/// Payments through Eventure (not part of this product).
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class EventurePaymentService
{
}

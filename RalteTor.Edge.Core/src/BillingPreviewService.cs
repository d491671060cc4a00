namespace RalteTor.Edge.Core;

/// <summary>
/// Bill preview; the preview itself is built by PreBill.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class BillingPreviewService
{
}

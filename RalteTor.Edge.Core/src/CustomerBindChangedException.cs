/*
 * Exception with a fixed error code constant and default message, catchable as
 * InvalidOperationException.
 */
namespace RalteTor.Edge.Core;

public sealed class CustomerBindChangedException : InvalidOperationException
{
    public const string Code = "BIND_CHANGED";

    public CustomerBindChangedException(string message = "Müşteri değişti, yeniden okutun.") : base(message)
    {
    }
}

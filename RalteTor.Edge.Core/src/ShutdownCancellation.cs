using System;
using System.Threading;

namespace RalteTor.Edge.Core;

/// <summary>
/// Classifies background-service cancellation at host shutdown: an
/// OperationCanceledException while the stopping token is cancelled counts
/// as a normal stop.
/// </summary>
public static class ShutdownCancellation
{
    public static bool IsShutdown(Exception exception, CancellationToken stoppingToken)
        => exception is OperationCanceledException && stoppingToken.IsCancellationRequested;
}

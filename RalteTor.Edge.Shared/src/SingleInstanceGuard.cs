using System;
using System.Threading;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Cross-host single-instance + activation-signal primitive. The kiosk and the POS UI are TWO SEPARATE EXE hosts, so one host
/// instance guard cannot cover the other blindly: each host builds one guard
/// keyed on a distinct MUTEX name (UI vs kiosk) while BOTH share ONE
/// activation NAMED EVENT. The UI's second launch (e.g. Başlat -> <c>-open</c>)
/// sees the UI mutex held, signals the shared event so the INCUMBENT (whichever
/// host holds it, kiosk or UI) raises the desired-state window/lock, and
/// exits; codec resets are untouched because nothing re-enters
/// the resolver. Non-elevated; no firewall shim interaction.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>Default mutex name for the POS UI host (distinct from the kiosk).</summary>
    public const string DefaultMutexName = "Local\\RalteTor.Edge.UI.SingleInstance";

    /// <summary>Activation NAMED EVENT name SHARED by the UI and kiosk hosts.</summary>
    public const string DefaultActivateEventName = "Local\\RalteTor.Edge.UI.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activate;
    private RegisteredWaitHandle? _listener;
    private bool _disposed;

    public SingleInstanceGuard(string mutexName = DefaultMutexName,
        string activateEventName = DefaultActivateEventName)
    {
        // initiallyOwned is false so ownership is decided by the WaitOne(0) below, which reports
        // whether this process got it.
        _mutex = new Mutex(initiallyOwned: false, mutexName);
        try
        {
            // Zero timeout: a second launch learns immediately that another instance holds the
            // mutex instead of blocking.
            IsPrimary = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // Previous owner crashed; we now own the abandoned mutex.
            IsPrimary = true;
        }

        // AutoReset means one Set wakes exactly one waiter and then clears, so a single signal
        // activates the incumbent once.
        _activate = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, activateEventName);
    }

    /// <summary>
    /// True when this is the only instance holding the guard mutex; false when
    /// another instance already holds it.
    /// </summary>
    public bool IsPrimary { get; }

    /// <summary>
    /// Signals the shared activation event so the incumbent host raises its
    /// desired-state window/lock. Fire-and-forget by contract.
    /// </summary>
    public void SignalPrimary() => _activate.Set();

    /// <summary>
    /// Starts a thread-pool wait so <paramref name="onActivate"/> fires each
    /// time the shared activation event is signalled by a sibling instance.
    /// </summary>
    public void ListenForActivation(Action onActivate)
    {
        // Unregistering any previous wait first keeps repeated calls from stacking callbacks on
        // the same event.
        _listener?.Unregister(null);
        // executeOnlyOnce false re-arms the wait after each signal; the callback runs on a
        // thread-pool thread, so onActivate must marshal to the UI itself.
        _listener = ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) => onActivate(),
            null, millisecondsTimeOutInterval: -1, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _listener?.Unregister(null);
        // ReleaseMutex only succeeds on the thread that acquired it; disposing from another thread
        // throws and is swallowed below.
        if (IsPrimary)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not the owner on this thread; safe to ignore on shutdown.
            }
        }

        // Handles are closed after the listener is unregistered so the wait callback cannot fire
        // on a disposed event.
        _mutex.Dispose();
        _activate.Dispose();
    }
}

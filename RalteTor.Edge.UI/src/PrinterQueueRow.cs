using System.Linq;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// A printer-settings queue row — bindable data over <see cref="PrinterQueueView"/>.
/// </summary>
public sealed class PrinterQueueRow(PrinterQueueView queue)
{
    /// <summary>
    /// The wrapped queue is exposed so a selection can hand back the source view rather than the
    /// display strings.
    /// </summary>
    public PrinterQueueView Queue { get; } = queue;

    /// <summary>The display name.</summary>
    public string Name => Queue.Name;

    /// <summary>Driver · port — whichever parts the queue reports.</summary>
    public string Detail =>
        string.Join(" · ", new[] { Queue.Driver, Queue.Port }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>The operator-readable state.</summary>
    public string StatusText => Queue.StatusText;

    /// <summary>Whether the queue reports ready.</summary>
    public bool Ready => Queue.Ready;

    /// <summary>False for virtual queues.</summary>
    public bool Selectable => !Queue.Virtual;

    /// <summary>"Önerilen" badge visibility.</summary>
    public Visibility SuggestedVisibility =>
        Queue.Suggested ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>"Varsayılan" badge visibility — the system default queue.</summary>
    public Visibility DefaultVisibility =>
        Queue.IsDefault ? Visibility.Visible : Visibility.Collapsed;
}

using System;
using System.Collections.Generic;
using System.Net.Http;

namespace RalteTor.Edge.Shared;

/// <summary>
/// One blocker of a data reset: its code, an optional message, the details
/// naming what blocks it and the corrective action.
/// </summary>
public sealed record DataResetFailureItem(
    string Code,
    string? Message,
    IReadOnlyList<string> Details,
    string Action)
{
    /// <summary>
    /// Details and Blockers must be non-null lists, or these properties throw.
    /// </summary>
    public bool HasDetails => Details.Count > 0;
    /// <summary>
    /// Whitespace-only text counts as no action, so nothing is rendered for it.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(Action);
}

/// <summary>
/// A reset failure distilled to renderable facts: a title, an optional
/// message and the blockers (possibly none).
/// </summary>
public sealed record DataResetFailureNotice(
    string Title,
    string? Message,
    IReadOnlyList<DataResetFailureItem> Blockers)
{
    /// <summary>
    /// Null, empty and whitespace-only messages are all treated as absent.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    /// <summary>
    /// False for an empty list; the notice can still carry a title and message.
    /// </summary>
    public bool HasBlockers => Blockers.Count > 0;

    /// <summary>The plain-text rendering a copy/paste target receives.</summary>
    public string FormatText() => DataResetFailureFormatter.FormatText(this);
}

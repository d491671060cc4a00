namespace RalteTor.Edge.Shared;

using System;

/// <summary>What the station's Yönetim screen shows for one unprinted invoice.</summary>
public sealed record StationPrintFailureView(
    long Id,
    string Role,
    string StationLabel,
    string Subject,
    string Error,
    DateTimeOffset FailedAt);

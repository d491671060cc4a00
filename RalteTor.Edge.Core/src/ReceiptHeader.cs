namespace RalteTor.Edge.Core;

/// <summary>
/// The three short lines at the top of a receipt: what the venue is called, where it is,
/// and how to reach it.
/// </summary>
public sealed record ReceiptHeader(string BusinessName, string? Address = null, string? Phone = null);

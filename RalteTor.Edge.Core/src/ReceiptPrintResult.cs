namespace RalteTor.Edge.Core;

/// <summary>
/// What became of a print job: whether it reached paper, where it went, and any warning,
/// error or diagnostic detail.
/// </summary>
public sealed record ReceiptPrintResult(bool PrintedOnPaper, string Target, string? Warning = null, string? Error = null, string? Diagnostic = null);

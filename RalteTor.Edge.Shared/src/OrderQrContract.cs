namespace RalteTor.Edge.Shared;

using System.Text.Json.Serialization;

/// <summary>QR bağlantısı ve QR modül satırları.</summary>
public sealed record OrderQrLinkDto(string Url, IReadOnlyList<string> Modules);

/// <summary>
/// TableCode is nullable; such a table can be printed only as a card without a table code.
/// </summary>
public sealed record OrderQrTableDto(long TableId, string TableName, string? TableCode, OrderQrLinkDto Link);

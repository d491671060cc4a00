/*
 * Carries what a QR print sheet needs: branding, an optional venue link, tables with links, and
 * tables that have no code.
 */
namespace RalteTor.Edge.Shared;

public sealed record OrderQrSheetDto(
    string CafeCode,
    string CafeName,
    bool WhiteLabel,
    string? LogoDataUrl,
    OrderQrLinkDto? Venue,
    IReadOnlyList<OrderQrTableDto> Tables,
    IReadOnlyList<OrderQrMissingTableDto> TablesWithoutCode);

public sealed record OrderQrMissingTableDto(long TableId, string TableName, bool Unsynced)
{
    /// <summary>
    /// Unsynced tables get a Turkish explanatory suffix in their display name.
    /// </summary>
    public string DisplayName => Unsynced ? TableName + " (kasada yeni, buluta henüz eşitlenmedi)" : TableName;
}

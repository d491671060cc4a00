/*
 * Holds the report filter record with helpers that clean its zone list and tell whether staff or
 * location limits apply, plus flat row records for report output; ClosedTodayRow can be built
 * straight from a SessionRow.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed record ReportFilter(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    IReadOnlyList<string>? Zones = null,
    long? TableId = null, long? ProductId = null, string Kind = "all",
    bool Counter = false,
    IReadOnlyList<long>? ScopeCategoryIds = null,
    long? StaffCredentialId = null)
{
    public IReadOnlyList<string>? EffectiveZones => NormalizeZones(Zones);
    public bool HasStaffFilter => StaffCredentialId.HasValue;
    /// <summary>
    /// Zones, a table, the counter flag or a category scope each count as a location limit, while
    /// From, To, ProductId and Kind never do.
    /// </summary>
    public bool HasLocationFilter => EffectiveZones is not null || TableId.HasValue || Counter || ScopeCategoryIds is not null;
    public static IReadOnlyList<string>? NormalizeZones(IEnumerable<string>? zones)
    {
        if (zones is null) return null;
        var normalized = zones
            .Where(zone => !string.IsNullOrWhiteSpace(zone))
            .Select(zone => zone.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A null list and a list left empty after cleaning both give null, meaning no zone limit;
        // for example [" A ", "a", ""] becomes ["A"], keeping the first spelling.
        return normalized.Count == 0 ? null : normalized;
    }
}

/// <summary>Linha bruta da sessão.</summary>
public sealed record ClosedTodayRow(
    long Id, long TableId, string TableName, DateTimeOffset EndedAt, decimal Total,
    DateTimeOffset? RefundedAt, bool HasCustomer)
{
    /// <summary>
    /// HasCustomer only records whether the session had a customer id, not the id itself.
    /// </summary>
    public ClosedTodayRow(SessionRow row)
        : this(row.Id, row.TableId, row.TableName, row.EndedAt, row.Total, row.RefundedAt, row.CustomerId.HasValue) { }
}

public sealed record ReportStaffOption(long Id, string Name);
public sealed record ProductReportRow(long? ProductId, string Name, int Quantity, decimal Total);
public sealed record DayBucket(DateTime Date, string Label, int Sessions,
    decimal SessionRevenue, decimal OrderRevenue, decimal TotalRevenue);

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Read-only aggregate queries for the report centre, run on the bar's local store under
/// <c>AsNoTracking</c>.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>
    /// Ids of the entities of <paramref name="entityType"/> whose activity-log entries with one of
    /// <paramref name="actions"/> belong to <paramref name="credentialId"/>.
    /// </summary>
    private async Task<HashSet<long>> LoadEntityIdsByCredentialAsync(string entityType, string[] actions, long credentialId, CancellationToken ct)
    {
        // Entries with no entity id are dropped here, so every kept row has a value to group on.
        var rows = await _db.ActivityLogs.AsNoTracking()
            .Where(a => a.EntityType == entityType && a.EntityId != null && actions.Contains(a.Action))
            .OrderBy(a => a.Id)
            .Select(a => new { a.Id, EntityId = a.EntityId!.Value, a.CredentialId })
            .ToListAsync(ct);

        // An entity counts when any of its rows carries this credential.
        return rows
            .GroupBy(row => row.EntityId)
            .Where(group => group.Any(row => row.CredentialId == credentialId))
            .Select(group => group.Key)
            .ToHashSet();
    }

    /// <summary>
    /// The sessions closed today at one table; a restricted scope must allow the table's section.
    /// </summary>
    /// <exception cref="ReportScopeDeniedException">The scope does not cover the table.</exception>
    public async Task<IReadOnlyList<ClosedTodayRow>> GetClosedTodayAsync(long tableId, ReportScope scope, CancellationToken ct)
    {
        var table = await _db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tableId, ct);
        // A restricted scope also refuses a table id that does not exist; an unrestricted scope
        // skips the check and gets an empty list for it.
        if (scope.IsRestricted && (table is null || !scope.Allows(table.CategoryId)))
        {
            throw new ReportScopeDeniedException(ReportScopeDeniedException.SectionMessage);
        }

        var sessions = await SessionsAsync(CreateFilter(null, null, null, null, null, null, null, null, false, null), ct);
        // The table filter runs in memory, after all of the filter's sessions are loaded.
        return sessions
            .Where(row => row.TableId == tableId)
            .Select(row => new ClosedTodayRow(row))
            .ToList();
    }
}

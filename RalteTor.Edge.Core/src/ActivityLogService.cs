using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// One activity-log row shaped for the screens.
/// </summary>
public sealed record ActivityLogView(
    long Id,
    string Action,
    string Description,
    long? CredentialId,
    string? UserName,
    decimal? Amount,
    string? Via,
    string? EntityType,
    long? EntityId,
    DateTimeOffset CreatedAt);

/// <summary>
/// A bounded page of the activity log. <see cref="Truncated"/> is true when
/// rows beyond <see cref="ActivityLogService.MaxRows"/> matched the filter.
/// </summary>
public sealed record ActivityLogPage(IReadOnlyList<ActivityLogView> Items, bool Truncated);

/// <summary>
/// Records user-facing activity entries and queues them for the cloud.
/// </summary>
public sealed class ActivityLogService(EdgeDbContext db, StationContext station)
{
    public const int MaxRows = 500;

    public Task LogAsync(
        string action,
        string description,
        decimal? amount = null,
        string? via = null,
        string? entityType = null,
        long? entityId = null,
        CancellationToken ct = default)
    {
        // Cancellation is checked before anything is added, so a cancelled call leaves neither the
        // ledger row nor its outbox row behind.
        ct.ThrowIfCancellationRequested();
        try
        {
            // The same id keys the ledger row and its outbox message, so the cloud can match an
            // upload to its local row.
            var localUuid = Guid.NewGuid().ToString("N");
            var row = new LocalActivityLog
            {
                LocalUuid = localUuid,
                Action = action,
                Description = description,
                CredentialId = station.CredentialId,
                UserName = station.DisplayName,
                Amount = amount,
                Via = via,
                EntityType = entityType,
                EntityId = entityId,
                CreatedAt = DateTimeOffset.UtcNow,
            };
            db.ActivityLogs.Add(row);

            // Rides the same save as the activity row, so a local change
            // is never written without the outbox row that tells the cloud about it.
            OutboxWriter.Enqueue(db, localUuid, "activity.logged", new
            {
                v = 1,
                localUuid,
                action = row.Action,
                description = row.Description,
                amount = row.Amount,
                via = row.Via,
                credentialId = row.CredentialId,
                userName = row.UserName,
                entityType = row.EntityType,
                entityId = row.EntityId,
                createdAt = row.CreatedAt.ToString("O"),
            });
            // No SaveChangesAsync here: the caller's next save writes both rows
            // together, and the caller still owns the transaction boundary.
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates; only other failures are swallowed by the catch below.
            throw;
        }
        catch
        {
            // Ledger rows must never fail the underlying business transaction.
        }

        // The work is synchronous; nothing is awaited, and the returned task is always already
        // complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Newest-first page of the ledger. <paramref name="search"/> is matched
    /// case-insensitively against the description and the staff name.
    /// </summary>
    public async Task<ActivityLogPage> QueryAsync(
        DateTimeOffset? from, DateTimeOffset? to, string? action, string? search, CancellationToken ct)
    {
        var query = db.ActivityLogs.AsNoTracking().AsQueryable();
        // Both bounds are inclusive; the values are copied to locals so the query captures plain
        // values rather than the nullable parameters.
        if (from.HasValue) { var fromAt = from.Value; query = query.Where(x => x.CreatedAt >= fromAt); }
        if (to.HasValue) { var toAt = to.Value; query = query.Where(x => x.CreatedAt <= toAt); }
        if (!string.IsNullOrWhiteSpace(action))
        {
            var wanted = action.Trim();
            query = query.Where(x => x.Action == wanted);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lowered, so matching ignores case whatever collation the database
            // column uses.
            var term = search.Trim().ToLowerInvariant();
            query = query.Where(x => x.Description.ToLower().Contains(term)
                || (x.UserName != null && x.UserName.ToLower().Contains(term)));
        }

        // Take one beyond the page so truncation is known without a second
        // count query.
        var rows = await query
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Take(MaxRows + 1)
            .ToListAsync(ct);

        // With 501 rows fetched, 500 are returned and Truncated is true; with exactly 500,
        // Truncated is false.
        return new ActivityLogPage(rows.Take(MaxRows).Select(x => new ActivityLogView(
            x.Id, x.Action, x.Description, x.CredentialId, x.UserName, x.Amount,
            x.Via, x.EntityType, x.EntityId, x.CreatedAt)).ToList(), rows.Count > MaxRows);
    }
}

/*
 * Builds read-only views of tariffs for the management page: a sorted list, a single tariff, and
 * the category choices. ListAsync and GetAsync load tariff rows and their schedules, fetch the
 * related mutation and open-conflict records by public id, and pass everything to Describe, which
 * assembles one view per row. The archive flag, sync state, pending count and latest rejection
 * text all come from those mutation and conflict records. Categories are not read from the
 * tariffs; they are collected from table rows that carry a category id.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Manage sayfasının/JSON API'sinin read tarafı. Tüm sync bilgisi OUTBOX'tan
/// türetilir — `tariffs.sync_state`'e asla güvenilmez.
/// </summary>
public sealed partial class TariffManageService(EdgeDbContext db)
{
    public async Task<IReadOnlyList<TariffManageView>> ListAsync(CancellationToken ct)
    {
        // Ordering by Id after Name gives a stable order when two tariffs share a name.
        var rows = await db.Tariffs.OrderBy(t => t.Name).ThenBy(t => t.Id).ToListAsync(ct);
        // All schedules are loaded in one query, and Describe then picks each row's schedules by
        // TariffId.
        var schedules = await db.TariffSchedules.ToListAsync(ct);
        var (mutations, conflicts) = await LoadSyncStateAsync(rows, ct);
        return rows.Select(row => Describe(row, schedules, mutations, conflicts)).ToList();
    }

    public async Task<TariffManageView> GetAsync(long tariffId, CancellationToken ct)
    {
        var row = await db.Tariffs.FirstOrDefaultAsync(t => t.Id == tariffId, ct)
                  ?? throw new KeyNotFoundException("Tarife bulunamadı.");

        // Unlike ListAsync, this query loads only the requested tariff's schedules.
        var schedules = await db.TariffSchedules.Where(s => s.TariffId == tariffId).ToListAsync(ct);
        var (mutations, conflicts) = await LoadSyncStateAsync([row], ct);
        return Describe(row, schedules, mutations, conflicts);
    }

    public async Task<IReadOnlyList<TariffCategoryView>> ListCategoriesAsync(CancellationToken ct)
    {
        var raw = await db.Tables.Where(t => t.CategoryId != null)
            .Select(t => new { CategoryId = t.CategoryId!.Value, t.CategoryName, t.CategorySort })
            .ToListAsync(ct);

        // Several tables can carry the same category. Name takes the first non-blank name in the
        // group, or an empty string if there is none. Sort takes the group's smallest value, so
        // tables with sorts 3 and 1 place the category at 1.
        return raw.GroupBy(t => t.CategoryId)
            .Select(g => new
            {
                Id = g.Key,
                Name = g.Select(x => x.CategoryName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty,
                Sort = g.Min(x => x.CategorySort),
            })
            .OrderBy(x => x.Sort)
            .ThenBy(x => x.Name, StringComparer.CurrentCulture)
            .Select(x => new TariffCategoryView(x.Id, x.Name))
            .ToList();
    }

    /// <summary>
    /// Verilen yerel tarife satırları için `tariff_mutation` + `tariff_sync_conflict`
    /// kayıtlarını toplar — satır başına birer `WHERE tariff_public_id = ?` yerine tek
    /// sorgularla.
    /// </summary>
    private async Task<(List<TariffMutation> Mutations, List<TariffSyncConflict> Conflicts)> LoadSyncStateAsync(
        IReadOnlyCollection<SnapshotTariff> rows, CancellationToken ct)
    {
        // Rows without a PublicId cannot match any outbox record. If no row has one, empty lists
        // are returned and neither query runs.
        var publicIds = rows.Where(t => t.PublicId != null).Select(t => t.PublicId!).Distinct().ToList();
        if (publicIds.Count == 0) return (new(), new());

        var mutations = await db.TariffMutations.Where(m => publicIds.Contains(m.TariffPublicId)).ToListAsync(ct);
        // Only Open conflicts are loaded, so a conflict in any other state never reaches Describe.
        var conflicts = await db.TariffSyncConflicts
            .Where(c => c.State == TariffConflictState.Open && publicIds.Contains(c.TariffPublicId))
            .ToListAsync(ct);
        return (mutations, conflicts);
    }

    private static TariffManageView Describe(
        SnapshotTariff row,
        IReadOnlyCollection<SnapshotTariffSchedule> allSchedules,
        IReadOnlyCollection<TariffMutation> allMutations,
        IReadOnlyCollection<TariffSyncConflict> allConflicts)
    {
        var ops = row.PublicId is null
            ? new List<TariffMutation>()
            : allMutations.Where(m => m.TariffPublicId == row.PublicId).ToList();
        // When a tariff has several open conflicts, the one with the highest Id is reported. The
        // value is null when there is none or when the row has no PublicId.
        long? openConflictId = row.PublicId is null
            ? null
            : allConflicts
                .Where(c => c.TariffPublicId == row.PublicId)
                .OrderByDescending(c => c.Id)
                .Select(c => (long?)c.Id)
                .FirstOrDefault();

        // A non-positive IncrementPrice becomes null, and a negative Id marks a local-only tariff.
        // Schedules with a null DayOfWeek sort last, then by StartTime as an ordinal string.
        // Archived is true if any Archive mutation is not Superseded. RejectedChange takes its
        // text from the newest Rejected mutation.
        return new TariffManageView(
            Id: row.Id,
            PublicId: row.PublicId,
            Revision: row.Revision,
            Name: row.Name,
            Type: row.Type,
            HourlyRate: row.HourlyRate,
            OpeningFee: row.OpeningFee,
            MinimumMinutes: row.MinimumMinutes,
            IncrementMinutes: row.IncrementMinutes,
            IncrementPrice: row.IncrementPrice > 0 ? row.IncrementPrice : null,
            MinCharge: row.MinCharge,
            RoundingStep: row.RoundingStep,
            RoundingType: row.RoundingType,
            IsActive: row.IsActive,
            DurationMinutes: row.DurationMinutes,
            CategoryIds: TariffEditorService.ParseCategoryIds(row.CategoryIdsJson) ?? Array.Empty<long>(),
            Schedules: allSchedules
                .Where(s => s.TariffId == row.Id)
                .OrderBy(s => s.DayOfWeek ?? int.MaxValue)
                .ThenBy(s => s.StartTime, StringComparer.Ordinal)
                .Select(s => new TariffManageScheduleView(s.Id, s.DayOfWeek, s.StartTime, s.EndTime, s.Price, s.OpeningFee, s.IsActive, s.MinCharge))
                .ToList(),
            Archived: ops.Any(m => m.OperationType == TariffMutationType.Archive
                                   && m.State != TariffMutationState.Superseded),
            LocalOnly: row.Id < 0,
            SyncState: SyncStateOf(ops, openConflictId),
            OpenConflictId: openConflictId,
            PendingOps: ops.Count(m => PendingStates.Contains(m.State)),
            RejectedChange: ops
                .Where(m => m.State == TariffMutationState.Rejected)
                .OrderByDescending(m => m.Id)
                .Select(m => TariffSyncLabels.RejectionSentence(m.LastErrorCode, m.LastErrorMessage))
                .FirstOrDefault());
    }

    /// <summary>
    /// PendingOps counts Rejected and Conflict mutations along with Pending and Sending, but not
    /// Sent.
    /// </summary>
    private static readonly TariffMutationState[] PendingStates =
        { TariffMutationState.Pending, TariffMutationState.Sending, TariffMutationState.Rejected, TariffMutationState.Conflict };

    private static string SyncStateOf(IReadOnlyCollection<TariffMutation> ops, long? openConflictId)
    {
        // The order of the checks sets the priority. For example, a tariff with one Rejected and
        // one Pending mutation and no open conflict reports "failed". A Sent mutation reports
        // "syncing" ahead of any Pending one.
        if (openConflictId.HasValue) return "conflict";
        if (ops.Any(m => m.State == TariffMutationState.Rejected)) return "failed";
        if (ops.Any(m => m.State == TariffMutationState.Sent)) return "syncing";
        if (ops.Any(m => m.State == TariffMutationState.Pending)) return "pending";
        return "upToDate";
    }
}

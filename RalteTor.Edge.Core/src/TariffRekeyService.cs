/*
 * Moves a local tariff onto the id and revision assigned by the cloud, as one database
 * transaction. It first reads the local row without tracking, then clears any tariff and schedules
 * already stored under the cloud id. It then repoints sessions, tables and mutation records to the
 * cloud id and carries over or replaces the schedules before rewriting the tariff row's own id.
 * After commit the change tracker is cleared so no tracked entity keeps the old key.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

public sealed class TariffRekeyService
{
    private readonly EdgeDbContext _db;

    public TariffRekeyService(EdgeDbContext db)
    {
        _db = db;
    }

    public async Task RekeyAsync(
        long localNegativeId,
        long cloudId,
        int cloudRevision,
        IReadOnlyList<CloudScheduleRow>? cloudSchedules,
        CancellationToken ct)
    {
        // Zero or negative cloud ids are rejected before any database access.
        if (cloudId <= 0)
        {
            throw new TariffValidationException("Cloud tarife kimliği pozitif olmalı.");
        }

        var local = await _db.Tariffs.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == localNegativeId, ct);

        // With no row under the local id the call ends without a transaction, so repeating it
        // after a successful rekey does nothing.
        if (local is null)
        {
            return;
        }

        var publicId = local.PublicId;
        var tx = await _db.Database.BeginTransactionAsync(ct);

        try
        {
            // Clearing the cloud id first stops the final id update from colliding with an
            // existing row; schedules go before their tariff so no child row is left pointing at a
            // deleted tariff.
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"DELETE FROM TariffSchedules WHERE TariffId = {cloudId}", ct);

            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"DELETE FROM Tariffs WHERE Id = {cloudId}", ct);

            // References move before the tariff's own id changes, so every one is matched by the
            // old id.
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE Sessions SET TariffId = {cloudId} WHERE TariffId = {localNegativeId}", ct);

            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE Tables SET DefaultTariffId = {cloudId} WHERE DefaultTariffId = {localNegativeId}", ct);

            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE TariffMutations SET LocalTariffId = {cloudId} WHERE LocalTariffId = {localNegativeId}", ct);

            // Mutation rows are matched by public id here, and the step is skipped when that id is
            // null or empty.
            if (!string.IsNullOrEmpty(publicId))
            {
                await _db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE TariffMutations SET RemoteTariffId = {cloudId} WHERE TariffPublicId = {publicId}", ct);
            }

            // Cloud schedules replace the local ones outright; without them (null) the local rows
            // move onto the cloud id.
            if (cloudSchedules is null)
            {
                await _db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE TariffSchedules SET TariffId = {cloudId} WHERE TariffId = {localNegativeId}", ct);
            }
            else
            {
                await _db.Database.ExecuteSqlInterpolatedAsync(
                    $"DELETE FROM TariffSchedules WHERE TariffId = {localNegativeId}", ct);
            }

            var syncedAt = DateTimeOffset.UtcNow;

            // A null list makes this loop run zero times; an empty list leaves the tariff with no
            // schedules, since the local ones were just deleted.
            foreach (var schedule in cloudSchedules ?? Array.Empty<CloudScheduleRow>())
            {
                await _db.Database.ExecuteSqlInterpolatedAsync(
                    $@"INSERT INTO TariffSchedules (Id, TariffId, DayOfWeek, StartTime, EndTime, Price, OpeningFee, MinCharge, IsActive, SyncedAt)
VALUES ({schedule.Id}, {cloudId}, {schedule.DayOfWeek}, {schedule.StartTime}, {schedule.EndTime}, {schedule.Price}, {schedule.OpeningFee}, {schedule.MinCharge}, {schedule.IsActive}, {syncedAt})", ct);
            }

            // Runs last. For example, local id -5, cloud id 42 and revision 3 turn row -5 into row
            // 42 at revision 3.
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE Tariffs SET Id = {cloudId}, Revision = {cloudRevision} WHERE Id = {localNegativeId}", ct);

            await tx.CommitAsync(ct);
            _db.ChangeTracker.Clear();
        }
        finally
        {
            // If anything throws before the commit, disposing the uncommitted transaction rolls
            // back every step above.
            if (tx is not null)
            {
                await tx.DisposeAsync();
            }
        }
    }
}

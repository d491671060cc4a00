using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Masa create onayından sonra negatif geçici id'den bulut id'sine geçiş: kuyruktaki mutation'lar ve
/// çakışma kayıtları bulut id'sine taşınır. Aynı id'ye sahip yerel masa varsa (bulut snapshot'ı masayı
/// çoktan indirmiş) yalnız geçici satır silinir, aksi halde masanın id'si ve revizyonu güncellenir.
/// </summary>
public sealed class TableRekeyService(EdgeDbContext db)
{
    private readonly EdgeDbContext _db = db;

    public async Task RekeyAsync(long localNegativeId, long cloudId, int cloudRevision, CancellationToken ct)
    {
        // Only positive ids are valid cloud ids; zero or negative would collide with the local id
        // space.
        if (cloudId <= 0) throw new CatalogValidationException("Bulut masa kimliği pozitif olmalı.");

        // The row is read untracked so the tracked graph does not hold a stale entity while its
        // primary key is rewritten in SQL.
        var row = await _db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == localNegativeId, ct);
        if (row == null) return;
        var publicId = row.PublicId;

        // Checked before the transaction so the branch below knows whether a snapshot already
        // brought the cloud row down.
        var cloudCopyExists = await _db.Tables.AsNoTracking().AnyAsync(t => t.Id == cloudId, ct);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Mutations are moved by local id even when the public id is empty, so queued work still
        // follows the table.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE CatalogMutations SET LocalEntityId = {cloudId} WHERE EntityType = 'table' AND LocalEntityId = {localNegativeId}",
            ct);
        if (!string.IsNullOrEmpty(publicId))
        {
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogMutations SET RemoteEntityId = {cloudId} WHERE EntityType = 'table' AND EntityPublicId = {publicId}",
                ct);
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogSyncConflicts SET LocalEntityId = {cloudId} WHERE EntityType = 'table' AND EntityPublicId = {publicId}",
                ct);
        }

        // If the cloud row already exists locally, renaming the temporary row would break the
        // primary key, so it is deleted instead.
        if (cloudCopyExists)
        {
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"DELETE FROM Tables WHERE Id = {localNegativeId}", ct);
        }
        else
        {
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE Tables SET Id = {cloudId}, Revision = {cloudRevision} WHERE Id = {localNegativeId}", ct);
        }

        await tx.CommitAsync(ct);
        // The tracker is cleared because raw SQL changed keys behind it; tracked entities with the
        // old id would otherwise be saved wrongly later.
        _db.ChangeTracker.Clear();
    }
}

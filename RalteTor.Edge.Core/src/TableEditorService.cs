/*
 * TableAvailabilityGate decides whether a table may open a session or receive a moved one, and it
 * returns a block reason that the three message methods turn into Turkish user text.
 * TableEditorService edits the local table catalog. Each write loads or validates a row, changes
 * it, queues a catalog mutation for the cloud through Enqueue, and persists the row and the
 * mutation together in one SaveChangesAsync. Tables created offline get negative ids. Removing a
 * table the cloud knows is a soft deactivate. Removing a table the cloud never knew cancels its
 * queued operations, closes its open conflicts and deletes the row.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Masa açılış kuralı: açık oturum varsa, masa buluta henüz gönderilmemişse (negatif id), kaldırılmışsa,
/// bakımdaysa ya da rezerveyse masa açılamaz. Bakım ve rezerve engelleri onayla (force) aşılabilir.
/// </summary>
public static class TableAvailabilityGate
{
    /// <summary>
    /// The checks run in a fixed order, so the first match wins. For example, a table with Id -5
    /// and an open session returns OpenSession, not PendingCloudSync. With a null table, only an
    /// open session or a negative tableId can block.
    /// </summary>
    public static TableAvailabilityBlock Evaluate(
        long tableId,
        SnapshotTable? table,
        bool hasOpenSession,
        bool force = false,
        bool hasSeatableReservation = false)
    {
        if (hasOpenSession) return TableAvailabilityBlock.OpenSession;
        // Either a negative requested id or a negative row id marks a table whose create the cloud
        // has not yet confirmed.
        if (tableId < 0 || (table is not null && table.Id < 0))
            return TableAvailabilityBlock.PendingCloudSync;
        if (table is not null && !table.IsActive) return TableAvailabilityBlock.Inactive;

        // Force skips only the maintenance and reserved checks; an open session, pending sync and
        // inactive still block.
        if (table is not null && !force)
        {
            if (table.Status == "maintenance") return TableAvailabilityBlock.Maintenance;
            // A reserved table still opens when the caller reports a reservation that may be
            // seated now.
            if (table.Status == "reserved" && !hasSeatableReservation)
                return TableAvailabilityBlock.Reserved;
        }

        // None is also returned for a null table when neither the session check nor the id check
        // fired.
        return TableAvailabilityBlock.None;
    }

    /// <summary>Normal açılış mesajı.</summary>
    public static string? OpenBlockMessage(TableAvailabilityBlock block) => block switch
    {
        TableAvailabilityBlock.OpenSession => "Masada zaten açık oturum var.",
        TableAvailabilityBlock.PendingCloudSync =>
            "Bu masa henüz buluta gönderilmedi. İnternet bağlantısı gelince açabilirsiniz.",
        TableAvailabilityBlock.Inactive => "Bu masa kaldırılmış.",
        TableAvailabilityBlock.Maintenance =>
            "Masa bakımda — oturum açmak için yönetici onayı gerekli.",
        TableAvailabilityBlock.Reserved =>
            "Masa rezerve — rezervasyon saati dışında açmak için yönetici onayı gerekli.",
        _ => null
    };

    /// <summary>
    /// Kendi masa QR akışı — açık hesapta "masa dolu"; diğer durumlar normal açılış mesajıyla aynı.
    /// </summary>
    public static string? QrOpenBlockMessage(TableAvailabilityBlock block) =>
        block == TableAvailabilityBlock.OpenSession ? "Masa dolu." : OpenBlockMessage(block);

    /// <summary>Masadan masaya aktarım hedefi.</summary>
    public static string? MoveBlockMessage(TableAvailabilityBlock block) => block switch
    {
        TableAvailabilityBlock.OpenSession => "Hedef masada açık oturum var.",
        TableAvailabilityBlock.PendingCloudSync =>
            "Bu masa henüz buluta gönderilmedi. Aktarım için onayı bekleyin.",
        TableAvailabilityBlock.Inactive => "Bu masa kaldırılmış.",
        TableAvailabilityBlock.Maintenance => "Hedef masa bakımda.",
        TableAvailabilityBlock.Reserved => "Hedef masa rezerve.",
        _ => null
    };
}

/// <summary>
/// Masa kataloğu yazımı — oluştur / düzenle / kaldır / geri al yerelde uygulanır ve buluta
/// katalog mutation'ı olarak kuyruğa alınır. Kaldırma soft delete'tir (IsActive=false).
/// Yeni masa negatif geçici id ile oluşur.
/// </summary>
public sealed class TableEditorService(EdgeDbContext db)
{
    private readonly EdgeDbContext _db = db;

    /// <summary>
    /// Yeni masa negatif geçici id ile yerelde oluşur ve create mutation'ı kuyruğa alınır.
    /// </summary>
    public async Task<SnapshotTable> CreateAsync(TableDraft draft, CancellationToken ct)
    {
        // Validation runs before an id is allocated or a row is added, so a rejected draft leaves
        // the context untouched.
        var clean = await ValidateAsync(draft, current: null, ct);
        var localId = await NextLocalIdAsync(ct);
        // New rows start at Revision 0 and status "available"; Apply fills the editable fields
        // afterwards.
        var row = new SnapshotTable
        {
            Id = localId,
            PublicId = ProductEditorService.NewPublicId(),
            Revision = 0,
            Status = "available",
            IsActive = true,
            SyncedAt = DateTimeOffset.UtcNow
        };
        Apply(row, clean);
        _db.Tables.Add(row);
        // The create carries no base revision, and its body is built after Apply so it sends the
        // validated values.
        Enqueue(row, CatalogMutationType.Create, null, Body(row));
        // A single save persists the new row and its queued create together.
        await _db.SaveChangesAsync(ct);
        return row;
    }

    public async Task UpdateAsync(long tableId, TableDraft draft, CancellationToken ct)
    {
        var row = await LoadAsync(tableId, ct);
        // Passing the loaded row lets the name check skip this table itself and skip entirely when
        // the name is unchanged.
        var clean = await ValidateAsync(draft, row, ct);
        // The tracked row is changed before the mutation type is chosen, so either branch
        // serializes the new values.
        Apply(row, clean);
        // Bulut id'si almamış masanın reddedilmiş create'i iptal edildiyse güncel hâliyle yeniden create gönderilir.
        if (await CancelRefusedCreateAsync(row, ct))
        {
            Enqueue(row, CatalogMutationType.Create, null, Body(row));
        }
        else
        {
            // Row.Revision is sent as the base revision for the update.
            Enqueue(row, CatalogMutationType.Update, row.Revision, Body(row));
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Bulutta bilinen masa SOFT delete edilir ve deactivate mutation'ı kuyruğa alınır. Bulutta hiç
    /// olmayan (negatif id ya da "unknown_table" çakışmalı) masanın açık operasyonları iptal edilir,
    /// çakışmaları kapatılır ve satır yerelden silinir; buluta gönderilmekte olan operasyon varsa engellenir.
    /// </summary>
    public async Task RemoveAsync(long tableId, CancellationToken ct)
    {
        // LoadAsync throws when the row is missing or has no PublicId, so every later step can
        // rely on PublicId.
        var row = await LoadAsync(tableId, ct);
        // Açık hesabı olan masa kaldırılamaz.
        await EnsureNoOpenBillAsync(tableId, ct);

        // Operations are matched by PublicId and limited to the Pending, Submitting, Conflict and
        // Failed states.
        var ops = await OpenOperationsAsync(row, ct);
        // Bulut masayı tanımadığını bildirdiyse masa yalnız yereldedir.
        var failedPatch = ops.Any(m => m.State == CatalogMutationState.Conflict && m.LastErrorCode == "unknown_table");
        // A non-negative id without an "unknown_table" conflict counts as cloud-known. Such a row
        // is only deactivated and stays in the table.
        if (row.Id >= 0 && !failedPatch)
        {
            row.IsActive = false; // soft delete
            Enqueue(row, CatalogMutationType.Deactivate, row.Revision, new { is_active = false });
            await _db.SaveChangesAsync(ct);
            return;
        }
        // A submitting operation, or a pending one that has already been attempted, may have
        // reached the cloud. The row is kept until that answer arrives.
        if (ops.Any(m => m.State == CatalogMutationState.Submitting ||
                         (m.State == CatalogMutationState.Pending && m.AttemptCount > 0)))
        {
            throw new CatalogValidationException(
                "Masa buluta gönderilmiş olabilir. Yanıt geldikten sonra yeniden deneyin.");
        }
        // Cancelling, closing conflicts and removing the row are all saved in the single
        // SaveChangesAsync below.
        Cancel(ops);
        await CloseConflictsAsync(row, ct);
        _db.Tables.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    public async Task RestoreAsync(long tableId, CancellationToken ct)
    {
        var row = await LoadAsync(tableId, ct);
        // Inactive tables are ignored by the name check, so another active table may have taken
        // this name since removal; the check excludes this row's own id.
        await EnsureNameIsFreeAsync(row.Name, row.Id, ct);
        row.IsActive = true;
        Enqueue(row, CatalogMutationType.Reactivate, row.Revision, new { is_active = true });
        await _db.SaveChangesAsync(ct);
    }

    public async Task ResendActiveStateAsync(long tableId, CancellationToken ct)
    {
        var row = await LoadAsync(tableId, ct);
        // The current IsActive flag is sent again, and it picks Reactivate or Deactivate to match.
        var type = row.IsActive ? CatalogMutationType.Reactivate : CatalogMutationType.Deactivate;
        Enqueue(row, type, row.Revision, new { is_active = row.IsActive });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A missing CategoryId becomes 0, and the stored type is converted to its cloud value.
    /// </summary>
    public static TableDraft DraftFrom(SnapshotTable row) =>
        new(
            row.Name,
            row.CategoryId.GetValueOrDefault(),
            row.OwnDefaultTariffId,
            row.Icon,
            TableTypes.CloudValueOf(row.Type));

    /// <summary>
    /// Enqueue only adds the mutation to the context. The caller's SaveChangesAsync persists it
    /// with the row change.
    /// </summary>
    private void Enqueue(SnapshotTable row, CatalogMutationType type, int? baseRevision, object payload)
    {
        _db.CatalogMutations.Add(
            ProductEditorService.NewMutation("table", row.PublicId, row.Id, type, baseRevision, payload));
    }

    private async Task<List<CatalogMutation>> OpenOperationsAsync(SnapshotTable row, CancellationToken ct)
    {
        return await _db.CatalogMutations
            .Where(m => m.EntityType == "table" && m.EntityPublicId == row.PublicId)
            .Where(m => m.State == CatalogMutationState.Pending
                        || m.State == CatalogMutationState.Submitting
                        || m.State == CatalogMutationState.Conflict
                        || m.State == CatalogMutationState.Failed)
            .ToListAsync(ct);
    }

    /// <summary>Negatif id'li masanın reddedilmiş create'i varsa açık operasyonlarını iptal eder.</summary>
    private async Task<bool> CancelRefusedCreateAsync(SnapshotTable row, CancellationToken ct)
    {
        // Only tables with a negative id can have a refused create, so a cloud-known row returns
        // false without a query.
        if (row.Id >= 0) return false;
        var ops = await OpenOperationsAsync(row, ct);
        if (!ops.Any(m => m.OperationType == CatalogMutationType.Create && m.State == CatalogMutationState.Conflict))
            return false;
        // All open operations are cancelled, not only the conflicting create, so the fresh create
        // the caller queues replaces them.
        Cancel(ops);
        return true;
    }

    private static void Cancel(List<CatalogMutation> ops)
    {
        // One timestamp is taken, so every cancelled operation gets the same UpdatedAt.
        var now = DateTimeOffset.UtcNow;
        foreach (var op in ops)
        {
            op.State = CatalogMutationState.Cancelled;
            op.UpdatedAt = now;
        }
    }

    /// <summary>Yerelden silinen masanın açık çakışma satırları çözüldü olarak kapatılır.</summary>
    private async Task CloseConflictsAsync(SnapshotTable row, CancellationToken ct)
    {
        // Conflicts are matched by PublicId, and only open ones are marked resolved with the
        // "table_removed" resolution.
        var conflicts = await _db.CatalogSyncConflicts
            .Where(c => c.EntityType == "table"
                        && c.EntityPublicId == row.PublicId && c.State == CatalogConflictState.Open)
            .ToListAsync(ct);
        foreach (var c in conflicts)
        {
            c.State = CatalogConflictState.Resolved;
            c.ResolvedAt = DateTimeOffset.UtcNow;
            c.ResolutionType = "table_removed";
        }
    }

    private async Task<SnapshotTable> LoadAsync(long tableId, CancellationToken ct)
    {
        // FindAsync looks in tracked entities before querying the store.
        var row = await _db.Tables.FindAsync([tableId], ct)
            ?? throw new CatalogValidationException("Masa bulunamadı.");
        if (string.IsNullOrEmpty(row.PublicId))
            throw new CatalogValidationException(
                "Masa bilgileri henüz buluttan alınmadı. İnternete bağlanıp yeniden deneyin.");
        return row;
    }

    private async Task EnsureNoOpenBillAsync(long tableId, CancellationToken ct)
    {
        // Both Active and Paused sessions count as an open bill.
        var busy = await _db.Sessions.AnyAsync(
            s => s.TableId == tableId && (s.Status == SessionState.Active || s.Status == SessionState.Paused), ct);
        if (busy) throw new CatalogValidationException("Açık hesabı olan masa kaldırılamaz.");
    }

    private async Task EnsureNameIsFreeAsync(string name, long? exceptId, CancellationToken ct)
    {
        // Kültüre duyarlı büyük/küçük harf eşitliği bellekteki listede yapılır.
        var names = await _db.Tables
            .Where(t => t.IsActive && (exceptId == null || t.Id != exceptId))
            .Select(t => t.Name).ToListAsync(ct);
        // Only active tables take part, and exceptId leaves out the table being edited.
        if (names.Any(existing => string.Equals(existing, name, StringComparison.CurrentCultureIgnoreCase)))
            throw new CatalogValidationException("Bu adla açık bir masa zaten var.");
    }

    private async Task<CleanTable> ValidateAsync(TableDraft draft, SnapshotTable? current, CancellationToken ct)
    {
        // A null name becomes empty and is trimmed first, so an all-space name fails with the
        // "name required" message.
        var name = (draft.Name ?? string.Empty).Trim();
        if (name.Length == 0) throw new CatalogValidationException("Masa adı gerekli.");
        if (name.Length > 255) throw new CatalogValidationException("Masa adı en fazla 255 karakter olabilir.");
        // The comparison is ordinal, so an exact match skips the uniqueness query. A case-only
        // change such as "masa 1" to "Masa 1" still runs it, with the current id excluded.
        if (!string.Equals(current?.Name, name, StringComparison.Ordinal)) await EnsureNameIsFreeAsync(name, current?.Id, ct);

        // An unknown or zero category id is rejected here.
        var category = await _db.TableCategories.FindAsync([draft.CategoryId], ct)
            ?? throw new CatalogValidationException("Masa bölümü seçin.");

        SnapshotTariff? tariff = null;
        // A default tariff is optional; null leaves the table following its category's default.
        if (draft.DefaultTariffId is { } tid)
        {
            tariff = await _db.Tariffs.FindAsync([tid], ct)
                ?? throw new CatalogValidationException("Seçilen tarife bulunamadı.");
            // Buluta henüz gitmemiş tarife seçilemez.
            if (tariff.Id < 0 || string.IsNullOrEmpty(tariff.PublicId))
                throw new CatalogValidationException("Bu tarife henüz buluta gitmedi. Gönderildikten sonra seçin.");
        }

        // A blank icon is stored as empty; Body later sends it as null.
        var icon = string.IsNullOrWhiteSpace(draft.Icon) ? string.Empty : draft.Icon.Trim();
        if (icon.Length > 50) throw new CatalogValidationException("Simge anahtarı en fazla 50 karakter olabilir.");

        // A null station type means "keep the current type", because Apply changes the type only
        // when a value is present.
        string? stationType = null;
        if (!string.IsNullOrWhiteSpace(draft.StationType))
        {
            // CloudValueOf returning null means the type was not recognized.
            stationType = TableTypes.CloudValueOf(draft.StationType)
                ?? throw new CatalogValidationException("Masa türü tanınmıyor.");
        }

        return new CleanTable(name, category, tariff, icon, stationType);
    }

    private static void Apply(SnapshotTable row, CleanTable clean)
    {
        row.Name = clean.Name;
        row.CategoryId = clean.Category.Id;
        row.CategoryName = clean.Category.Name;
        row.CategorySort = clean.Category.SortOrder;
        row.Icon = clean.Icon;
        if (clean.StationType is { } stationType)
        {
            // TypeLabel is cleared only when the cloud value of the type actually changes.
            if (stationType != TableTypes.CloudValueOf(row.Type))
                row.TypeLabel = null;
            row.Type = stationType;
        }
        // Own and effective tariffs differ. For example, with no tariff chosen and a category
        // default of 7, OwnDefaultTariffId is null and DefaultTariffId is 7.
        row.OwnDefaultTariffId = clean.Tariff?.Id;
        row.DefaultTariffPublicId = clean.Tariff?.PublicId;
        row.DefaultTariffId = clean.Tariff?.Id ?? clean.Category.DefaultTariffId;
    }

    /// <summary>
    /// The snake_case anonymous object becomes the mutation payload for create and update.
    /// </summary>
    private static object Body(SnapshotTable row) => new
    {
        name = row.Name,
        category_id = row.CategoryId,
        default_tariff_public_id = row.DefaultTariffPublicId,
        icon = string.IsNullOrEmpty(row.Icon) ? null : row.Icon,
        type = TableTypes.CloudValueOf(row.Type)
    };

    private async Task<long> NextLocalIdAsync(CancellationToken ct)
    {
        // The new id goes one below the smallest id and never above -1. For ids {3, 8}, min is 3,
        // Math.Min gives 0 and the result is -1. For {-2, 5} the result is -3, and an empty table
        // gives -1.
        var min = await _db.Tables.MinAsync(t => (long?)t.Id, ct) ?? 0;
        return Math.Min(min, 0) - 1;
    }

    /// <summary>
    /// CleanTable holds the trimmed and checked draft values, including the resolved category and
    /// tariff rows, for Apply.
    /// </summary>
    private sealed record CleanTable(
        string Name, SnapshotTableCategory Category, SnapshotTariff? Tariff, string Icon, string? StationType);
}

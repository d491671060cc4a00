/*
 * Manages gamepad assets and their repair history through one EF Core context. Reads build view
 * DTOs, and writes change an asset's status, its table assignment or its service records, then
 * save. Status is a free string: assets use "in_use", "spare", "in_service" and "broken", and
 * service records use "in_service" or "returned". ToDto joins an asset with a table-name map and
 * an open-service count. After each main save, an optional activity service writes a log entry,
 * followed in most methods by another save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// DualSense kol envanteri, masa zimmet takibi ve servis/arıza bakım yönetimi.
/// </summary>
public sealed class GamepadAssetService
{
    /// <summary>
    /// Changes to entities loaded through tracked queries on this context are what later
    /// SaveChangesAsync calls persist, so entities are loaded without AsNoTracking wherever they
    /// are changed.
    /// </summary>
    private readonly EdgeDbContext _db;
    private readonly ILogger<GamepadAssetService> _log;
    private readonly ActivityLogService _activity;

    public GamepadAssetService(EdgeDbContext db, ILogger<GamepadAssetService> logger, ActivityLogService? activity = null)
    {
        _db = db;
        _log = logger;
        // When no activity service is passed, this field holds null. Every method checks it before
        // logging, so logging is skipped rather than failing.
        _activity = activity!;
    }

    /// <summary>Dashboard veya üst bilgi çubuğu için kol durum istatistikleri.</summary>
    public async Task<GamepadStatsDto> GetStatsAsync(CancellationToken ct = default)
    {
        // All assets are loaded and counted in memory. An asset whose status is outside the four
        // named ones adds only to TotalCount.
        var assets = await _db.GamepadAssets.AsNoTracking().ToListAsync(ct);
        return new GamepadStatsDto(
            TotalCount: assets.Count,
            InUseCount: assets.Count(a => a.Status == "in_use"),
            SpareCount: assets.Count(a => a.Status == "spare"),
            InServiceCount: assets.Count(a => a.Status == "in_service"),
            BrokenCount: assets.Count(a => a.Status == "broken"));
    }

    /// <summary>Tüm kolları veya filtreli kolleksiyonu listeler.</summary>
    public async Task<IReadOnlyList<GamepadAssetViewDto>> ListAsync(
        long? tableId = null, string? status = null, string? search = null, CancellationToken ct = default)
    {
        // Filters are combined with AND, and each null or blank argument leaves its filter out.
        // With no arguments, every asset is returned.
        var q = _db.GamepadAssets.AsNoTracking().AsQueryable();

        if (tableId.HasValue)
            q = q.Where(a => a.AssignedTableId == tableId.Value);

        if (!string.IsNullOrWhiteSpace(status))
            q = q.Where(a => a.Status == status);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lowercased, so matching ignores case: search " Kol " becomes "kol"
            // and matches code "KOL-03". Condition and Notes are null-checked because they may be
            // empty.
            var s = search.Trim().ToLower();
            q = q.Where(a => a.AssetCode.ToLower().Contains(s) || a.Model.ToLower().Contains(s) ||
                             (a.Condition != null && a.Condition.ToLower().Contains(s)) ||
                             (a.Notes != null && a.Notes.ToLower().Contains(s)));
        }

        var assets = await q.OrderBy(a => a.AssetCode).ToListAsync(ct);
        // Table names are loaded in full as an id-to-name map for ToDto to look up.
        var tables = await _db.Tables.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        
        // Counts open records per asset in one grouped query. Assets with no open record are
        // absent from the map and get 0 through GetValueOrDefault.
        var openServices = await _db.GamepadServiceRecords.AsNoTracking()
            .Where(r => r.Status == "in_service")
            .GroupBy(r => r.GamepadAssetId)
            .Select(g => new { GamepadId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.GamepadId, x => x.Count, ct);

        return [.. assets.Select(a => ToDto(a, tables, openServices.GetValueOrDefault(a.Id, 0)))];
    }

    /// <summary>Tek bir kolu ID ile getirir.</summary>
    public async Task<GamepadAssetViewDto?> GetByIdAsync(long id, CancellationToken ct = default)
    {
        var asset = await _db.GamepadAssets.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
        if (asset is null) return null;

        var tables = await _db.Tables.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        // Counts only records still marked "in_service" for this asset.
        var openServices = await _db.GamepadServiceRecords.AsNoTracking()
            .CountAsync(r => r.GamepadAssetId == id && r.Status == "in_service", ct);

        return ToDto(asset, tables, openServices);
    }

    /// <summary>Yeni bir kol (demirbaş) ekler.</summary>
    public async Task<GamepadAssetViewDto> CreateAsync(GamepadAssetCreateDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.AssetCode))
            throw new ArgumentException("Kol / Demirbaş kodu boş olamaz.");

        // Uniqueness is checked on the trimmed code, so " KOL-01" clashes with an existing
        // "KOL-01".
        if (await _db.GamepadAssets.AnyAsync(a => a.AssetCode == dto.AssetCode.Trim(), ct))
            throw new InvalidOperationException($"'{dto.AssetCode.Trim()}' kodlu kol zaten kayıtlı.");

        // A blank model becomes "DualSense Beyaz". A given status wins; otherwise a table
        // assignment gives "in_use" and no table gives "spare". A null condition becomes "Sağlam",
        // but a blank one is trimmed to an empty string.
        var entity = new LocalGamepadAsset
        {
            AssetCode = dto.AssetCode.Trim(),
            Model = string.IsNullOrWhiteSpace(dto.Model) ? "DualSense Beyaz" : dto.Model.Trim(),
            AssignedTableId = dto.AssignedTableId,
            Status = !string.IsNullOrWhiteSpace(dto.Status) ? dto.Status.Trim()
                     : (dto.AssignedTableId.HasValue ? "in_use" : "spare"),
            Condition = dto.Condition?.Trim() ?? "Sağlam",
            Notes = dto.Notes?.Trim(),
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        _db.GamepadAssets.Add(entity);
        await _db.SaveChangesAsync(ct);

        _log.LogInformation("Yeni kol eklendi: {Code}", entity.AssetCode);
        if (_activity is not null)
        {
            await _activity.LogAsync("gamepad.created", $"Kol eklendi: {entity.AssetCode} ({entity.Model})", null, null, null, null, ct);
            // This second save persists whatever the activity call added to the context after the
            // asset itself was stored.
            await _db.SaveChangesAsync(ct);
        }

        var tables = await _db.Tables.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        // A new asset has no service records yet, so the open count is passed as 0.
        return ToDto(entity, tables, 0);
    }

    /// <summary>Toplu halde seri numaralı kol ekler (Örn: KOL-01 - KOL-15).</summary>
    public async Task<int> BatchCreateAsync(GamepadBatchCreateDto dto, CancellationToken ct = default)
    {
        // Limits a single batch to 1–200 assets before any query runs.
        if (dto.Count <= 0 || dto.Count > 200)
            throw new ArgumentException("Toplu kol oluşturma adedi 1 ile 200 arasında olmalıdır.");

        var prefix = string.IsNullOrWhiteSpace(dto.Prefix) ? "KOL-" : dto.Prefix.Trim();
        var model = string.IsNullOrWhiteSpace(dto.Model) ? "DualSense Beyaz" : dto.Model.Trim();
        var status = string.IsNullOrWhiteSpace(dto.Status) ? "spare" : dto.Status.Trim();

        int createdCount = 0;
        for (int i = 0; i < dto.Count; i++)
        {
            // D2 pads to at least two digits. Prefix "KOL-", StartNo 1 and i 0 give "KOL-01",
            // while StartNo 100 gives "KOL-100".
            var code = $"{prefix}{(dto.StartNo + i):D2}"; // KOL-01, KOL-02...
            // Existing codes are skipped rather than rejected, and skipped ones are not counted.
            // The check reads the database, where this loop's pending adds are not yet present;
            // the codes generated here differ from one another anyway.
            var exists = await _db.GamepadAssets.AnyAsync(a => a.AssetCode == code, ct);
            if (!exists)
            {
                // Every asset in the batch gets the same StartTableId and status.
                _db.GamepadAssets.Add(new LocalGamepadAsset
                {
                    AssetCode = code,
                    Model = model,
                    Status = status,
                    AssignedTableId = dto.StartTableId,
                    Condition = "Sağlam",
                    CreatedAt = DateTimeOffset.UtcNow,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
                createdCount++;
            }
        }

        // Nothing is saved or logged when every code already existed, and the caller gets 0.
        if (createdCount > 0)
        {
            await _db.SaveChangesAsync(ct);
            _log.LogInformation("Toplu {Count} kol oluşturuldu.", createdCount);
            if (_activity is not null)
            {
                await _activity.LogAsync("gamepad.batch_created", $"Toplu {createdCount} adet kol oluşturuldu ({prefix}{dto.StartNo}..)", null, null, null, null, ct);
                await _db.SaveChangesAsync(ct);
            }
        }

        return createdCount;
    }

    /// <summary>Bir kolun bilgilerini ve durumunu günceller.</summary>
    public async Task<GamepadAssetViewDto> UpdateAsync(long id, GamepadAssetUpdateDto dto, CancellationToken ct = default)
    {
        var entity = await _db.GamepadAssets.FirstOrDefaultAsync(a => a.Id == id, ct)
            ?? throw new KeyNotFoundException("Kol bulunamadı.");

        if (string.IsNullOrWhiteSpace(dto.AssetCode))
            throw new ArgumentException("Kol / Demirbaş kodu boş olamaz.");

        // The clash check excludes the asset itself, so keeping its own code passes.
        if (await _db.GamepadAssets.AnyAsync(a => a.AssetCode == dto.AssetCode.Trim() && a.Id != id, ct))
            throw new InvalidOperationException($"'{dto.AssetCode.Trim()}' kodlu başka bir kol zaten var.");

        entity.AssetCode = dto.AssetCode.Trim();
        // Model, Status and Condition keep their old values when the input is blank or null.
        // AssignedTableId and Notes are always overwritten, so passing null clears them.
        entity.Model = string.IsNullOrWhiteSpace(dto.Model) ? entity.Model : dto.Model.Trim();
        entity.AssignedTableId = dto.AssignedTableId;
        entity.Status = string.IsNullOrWhiteSpace(dto.Status) ? entity.Status : dto.Status.Trim();
        entity.Condition = dto.Condition?.Trim() ?? entity.Condition;
        entity.Notes = dto.Notes?.Trim();
        entity.UpdatedAt = DateTimeOffset.UtcNow;

        await _db.SaveChangesAsync(ct);
        _log.LogInformation("Kol güncellendi: {Code} (Id: {Id})", entity.AssetCode, id);
        if (_activity is not null)
        {
            await _activity.LogAsync("gamepad.updated", $"Kol güncellendi: {entity.AssetCode} (Durum: {entity.Status})", null, null, null, null, ct);
            await _db.SaveChangesAsync(ct);
        }

        var tables = await _db.Tables.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var openServices = await _db.GamepadServiceRecords.AsNoTracking()
            .CountAsync(r => r.GamepadAssetId == id && r.Status == "in_service", ct);

        return ToDto(entity, tables, openServices);
    }

    /// <summary>Bir kolu sistemden kalıcı olarak siler.</summary>
    public async Task<bool> DeleteAsync(long id, CancellationToken ct = default)
    {
        // Returns false instead of throwing when the id is unknown, unlike UpdateAsync.
        var entity = await _db.GamepadAssets.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (entity is null) return false;

        // Bağlı servis kayıtlarını da temizliyoruz (Cascade)
        var records = await _db.GamepadServiceRecords.Where(r => r.GamepadAssetId == id).ToListAsync(ct);
        // Service records are removed in the same unit of work as the asset, so one save deletes
        // both.
        _db.GamepadServiceRecords.RemoveRange(records);

        if (_activity is not null)
        {
            // Here the log call runs before the asset's removal, and no separate save follows it;
            // the save below is the only one in this method. The record count comes from the list
            // loaded above.
            await _activity.LogAsync("gamepad.deleted", $"Kol silindi: {entity.AssetCode} ({records.Count} servis kaydı)", null, null, "gamepad_asset", entity.Id, ct);
        }

        _db.GamepadAssets.Remove(entity);
        await _db.SaveChangesAsync(ct);

        _log.LogInformation("Kol silindi: {Code} (Id: {Id})", entity.AssetCode, id);
        return true;
    }

    /// <summary>Bir kolu servis / arıza bakımına gönderir.</summary>
    public async Task<GamepadServiceRecordViewDto> SendToServiceAsync(long gamepadId, GamepadSendToServiceDto dto, CancellationToken ct = default)
    {
        var gamepad = await _db.GamepadAssets.FirstOrDefaultAsync(a => a.Id == gamepadId, ct)
            ?? throw new KeyNotFoundException("Kol bulunamadı.");

        if (string.IsNullOrWhiteSpace(dto.IssueDescription))
            throw new ArgumentException("Arıza açıklaması boş olamaz.");

        // Each call adds a new record, so ListAsync can report more than one open service for an
        // asset. A null vendor becomes "Belirtilmedi", while a blank one is trimmed to an empty
        // string.
        var record = new LocalGamepadServiceRecord
        {
            GamepadAssetId = gamepadId,
            IssueDescription = dto.IssueDescription.Trim(),
            RepairVendor = dto.RepairVendor?.Trim() ?? "Belirtilmedi",
            Cost = dto.EstimatedCost,
            Status = "in_service",
            SentDate = DateTimeOffset.UtcNow,
            Notes = dto.Notes?.Trim(),
            CreatedAt = DateTimeOffset.UtcNow
        };

        // Kolu otomatik olarak servis durumuna alıyoruz
        gamepad.Status = "in_service";
        // Sending to service removes the table assignment, so the asset no longer shows under any
        // table.
        gamepad.AssignedTableId = null; // Zimmetten düşür
        gamepad.UpdatedAt = DateTimeOffset.UtcNow;

        _db.GamepadServiceRecords.Add(record);
        await _db.SaveChangesAsync(ct);

        _log.LogInformation("Kol servise gönderildi: {Code} -> {Vendor}", gamepad.AssetCode, record.RepairVendor);
        if (_activity is not null)
        {
            await _activity.LogAsync("gamepad.service_sent", $"Kol servise gönderildi: {gamepad.AssetCode} ({record.RepairVendor} - {record.IssueDescription})", null, null, null, null, ct);
            await _db.SaveChangesAsync(ct);
        }

        // record.Id is read after the save, once EF Core has filled in the database-generated key.
        return new GamepadServiceRecordViewDto(
            record.Id, gamepad.Id, gamepad.AssetCode, gamepad.Model, record.IssueDescription,
            record.RepairVendor, record.SentDate, record.ReturnDate, record.Cost, record.Status, record.Notes);
    }

    /// <summary>Bir servis kaydını kapatır ve kolu depoya/aktif duruma geri alır.</summary>
    public async Task<GamepadServiceRecordViewDto> ReturnFromServiceAsync(long serviceRecordId, GamepadReturnFromServiceDto dto, CancellationToken ct = default)
    {
        var record = await _db.GamepadServiceRecords.FirstOrDefaultAsync(r => r.Id == serviceRecordId, ct)
            ?? throw new KeyNotFoundException("Servis kaydı bulunamadı.");

        // The asset is found through the record's foreign key. If it is missing,
        // KeyNotFoundException is raised before anything changes.
        var gamepad = await _db.GamepadAssets.FirstOrDefaultAsync(a => a.Id == record.GamepadAssetId, ct)
            ?? throw new KeyNotFoundException("İlgili kol bulunamadı.");

        record.ReturnDate = DateTimeOffset.UtcNow;
        // The estimated cost stored when sending is replaced by the actual cost.
        record.Cost = dto.ActualCost;
        record.Status = "returned";
        if (!string.IsNullOrWhiteSpace(dto.Notes))
        {
            // New notes are appended with a separator: existing "A" plus "B" gives "A | B".
            record.Notes = string.IsNullOrWhiteSpace(record.Notes) ? dto.Notes : record.Notes + " | " + dto.Notes;
        }

        // A blank NewStatus, or "in_service", is replaced: with a table id the asset becomes
        // "in_use", and without one "spare". Any other value, such as "broken", is stored trimmed.
        gamepad.Status = string.IsNullOrWhiteSpace(dto.NewStatus) || dto.NewStatus == "in_service"
                         ? (dto.AssignTableId.HasValue ? "in_use" : "spare")
                         : dto.NewStatus.Trim();

        // The table is always overwritten, so returning without AssignTableId leaves the asset
        // unassigned.
        gamepad.AssignedTableId = dto.AssignTableId;
        if (!string.IsNullOrWhiteSpace(dto.ReturnCondition))
        {
            gamepad.Condition = dto.ReturnCondition.Trim();
        }
        gamepad.UpdatedAt = DateTimeOffset.UtcNow;

        await _db.SaveChangesAsync(ct);

        _log.LogInformation("Kol servisten döndü: {Code} (Durum: {Status}, Maliyet: {Cost} TL)", gamepad.AssetCode, gamepad.Status, record.Cost);
        if (_activity is not null)
        {
            // Cost is formatted with two decimals in the current culture.
            await _activity.LogAsync("gamepad.service_returned", $"Kol servisten teslim alındı: {gamepad.AssetCode} (Maliyet: {record.Cost:N2} ₺)", null, null, null, null, ct);
            await _db.SaveChangesAsync(ct);
        }

        return new GamepadServiceRecordViewDto(
            record.Id, gamepad.Id, gamepad.AssetCode, gamepad.Model, record.IssueDescription,
            record.RepairVendor, record.SentDate, record.ReturnDate, record.Cost, record.Status, record.Notes);
    }

    /// <summary>Servis geçmişini listeler.</summary>
    public async Task<IReadOnlyList<GamepadServiceRecordViewDto>> ListServiceRecordsAsync(
        long? gamepadId = null, string? status = null, CancellationToken ct = default)
    {
        var q = _db.GamepadServiceRecords.AsNoTracking().AsQueryable();

        if (gamepadId.HasValue)
        {
            // The value is copied to a local so the query captures a plain long.
            var gid = gamepadId.Value;
            q = q.Where(r => r.GamepadAssetId == gid);
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            q = q.Where(r => r.Status == status);
        }

        // Newest records come first, by descending id.
        var records = await q.OrderByDescending(r => r.Id).ToListAsync(ct);
        // All assets are loaded as an id map. A record whose asset is missing falls back to code
        // "KOL#<id>" and model "Bilinmiyor".
        var gamepads = await _db.GamepadAssets.AsNoTracking().ToDictionaryAsync(g => g.Id, ct);

        return [.. records.Select(r =>
        {
            var gamepad = gamepads.GetValueOrDefault(r.GamepadAssetId);
            return new GamepadServiceRecordViewDto(
                r.Id, r.GamepadAssetId, gamepad?.AssetCode ?? $"KOL#{r.GamepadAssetId}", gamepad?.Model ?? "Bilinmiyor",
                r.IssueDescription, r.RepairVendor, r.SentDate, r.ReturnDate, r.Cost, r.Status, r.Notes);
        })];
    }

    /// <summary>Vardiya sonu fiziksel kol sayımını teyit eder ve son sayım tarihini günceller.</summary>
    public async Task<bool> ConfirmShiftCountAsync(ShiftGamepadCountDto dto, CancellationToken ct = default)
    {
        // Four separate count queries take the status totals before the timestamp update. "Broken"
        // assets count only in the total.
        var totalInDb = await _db.GamepadAssets.CountAsync(ct);
        var inUse = await _db.GamepadAssets.CountAsync(a => a.Status == "in_use", ct);
        var spare = await _db.GamepadAssets.CountAsync(a => a.Status == "spare", ct);
        var inService = await _db.GamepadAssets.CountAsync(a => a.Status == "in_service", ct);

        var now = DateTimeOffset.UtcNow;

        // Masalarda, Depolarda aktif duran tüm kolların "Son Sayım Tarihi" teyitini güncelliyoruz
        var operationalGamepads = await _db.GamepadAssets
            .Where(a => a.Status == "in_use" || a.Status == "spare")
            .ToListAsync(ct);

        // Only assets at tables or in reserve get LastCountedAt. Assets in service or broken keep
        // their previous value, and all updated assets share the one timestamp taken above.
        foreach (var g in operationalGamepads)
        {
            g.LastCountedAt = now;
        }

        await _db.SaveChangesAsync(ct);

        if (_activity is not null)
        {
            // The counted total from the caller is only written into the log next to the system
            // totals. It is not compared with them here.
            await _activity.LogAsync("gamepad.shift_counted",
                $"Vardiya Kol Sayımı Teyidi: {dto.CountedTotal} kol sayıldı (Sistemde Toplam: {totalInDb} - Masalarda: {inUse}, Yedekte: {spare}, Serviste: {inService}) {(dto.Note != null ? "- Not: " + dto.Note : "")}",
                null, null, null, null, ct);
            await _db.SaveChangesAsync(ct);
        }

        // Returns true whenever it completes; failures surface as exceptions.
        return true;
    }

    private static GamepadAssetViewDto ToDto(
        LocalGamepadAsset a,
        Dictionary<long, string> tables,
        int openServices)
    {
        // The table name is null when the asset is unassigned or its table id is not in the map.
        var tableName = a.AssignedTableId.HasValue && tables.TryGetValue(a.AssignedTableId.Value, out var name) ? name : null;
        return new GamepadAssetViewDto(
            a.Id, a.AssetCode, a.Model, a.AssignedTableId, tableName,
            a.Status, a.Condition, a.Notes, a.LastCountedAt, openServices);
    }
}

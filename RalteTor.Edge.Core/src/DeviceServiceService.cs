/*
 * Keeps device repair service tickets in a local EF Core store and mirrors each change as an
 * outbox message. Create, update, status change, payment and soft delete each load or build a
 * `LocalDeviceService` row, change it, queue an outbox payload built from the changed row, then
 * save. Reads go through `Live()`, so soft-deleted rows never appear in lists, stats or single
 * lookups. `ToView` turns rows into view records, and `Blank` normalises every optional text
 * input. A new ticket gets a sequential `SRV-` number and a random tracking token, each checked
 * against every stored row, deleted ones included.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Cihaz servis (teslim alım) kayıtlarını yönetir — bilgisayar, konsol,
/// telefon vb. teknik servis fişleri.
///
/// Oyun/PC saat-oturum sistemine dokunmaz; yalnızca servis kayıtları ve
/// servis hareketleri üzerinde çalışır. Her değişiklik aynı kayıt işleminde
/// sync outbox'a yazılır.
/// </summary>
public sealed class DeviceServiceService
{
    /// <summary>
    /// Shared by all methods; every outbox payload is queued on this same context before its
    /// `SaveChangesAsync` call.
    /// </summary>
    private readonly EdgeDbContext _db;
    /// <summary>
    /// Its `UserName`, normalised by `Blank`, is stamped as staff name on new tickets, events and
    /// outbox payloads.
    /// </summary>
    private readonly StationContext _station;

    public DeviceServiceService(EdgeDbContext db, StationContext station)
    {
        _db = db;
        _station = station;
    }

    public async Task<DeviceServiceView> CreateAsync(
        string customerName, string deviceName, CancellationToken ct,
        string? customerPhone = null, string? deviceType = null,
        string? serialNumber = null, string? problem = null,
        decimal? estimatedCost = null, string? notes = null)
    {
        // Whitespace-only names count as missing; stored names are trimmed.
        var name = Blank(customerName) ?? throw new InvalidOperationException("Müşteri adı gerekli.");
        var device = Blank(deviceName) ?? throw new InvalidOperationException("Cihaz adı gerekli.");
        // A null cost passes, because a lifted comparison with null is false; only a real negative
        // value is rejected.
        if (estimatedCost < 0) throw new InvalidOperationException("Tahmini ücret negatif olamaz.");

        var now = DateTimeOffset.UtcNow;
        var row = new LocalDeviceService
        {
            ServiceNo = await NextServiceNoAsync(ct),
            TrackingToken = await NewTrackingTokenAsync(ct),
            CustomerName = name,
            CustomerPhone = Blank(customerPhone),
            DeviceType = Blank(deviceType),
            DeviceName = device,
            SerialNumber = Blank(serialNumber),
            Problem = Blank(problem),
            Status = "received",
            EstimatedCost = estimatedCost,
            ReceivedAt = now,
            Notes = Blank(notes),
            StaffName = Blank(_station.UserName),
            CreatedAt = now,
        };
        _db.DeviceServices.Add(row);
        // This first save gives the row its database Id, which the opening event needs as a
        // foreign key; the event and outbox message then go out in a second save.
        await _db.SaveChangesAsync(ct); // Id/LocalUuid üretilsin

        // Each ticket's history starts with a "received" event carrying the same timestamp as
        // `ReceivedAt`.
        _db.DeviceServiceEvents.Add(NewEvent(row.Id, "received", "Cihaz teslim alındı.", now));

        OutboxWriter.Enqueue(_db, row.LocalUuid, "deviceservice.created", new
        {
            station_id = 1,
            local_id = row.LocalUuid,
            cloud_id = row.CloudId,
            service_no = row.ServiceNo,
            tracking_token = row.TrackingToken,
            customer_name = row.CustomerName,
            customer_phone = row.CustomerPhone,
            device_type = row.DeviceType,
            device_name = row.DeviceName,
            serial_number = row.SerialNumber,
            problem = row.Problem,
            status = row.Status,
            estimated_cost = row.EstimatedCost,
            received_at = row.ReceivedAt.ToString("O"),
            notes = row.Notes,
            staff_name = row.StaffName,
            created_at = row.CreatedAt.ToString("O"),
        });

        await _db.SaveChangesAsync(ct);
        // Built without events, so the returned view's `Events` is null, not the new "received"
        // entry.
        return ToView(row);
    }

    public async Task<IReadOnlyList<DeviceServiceView>> ListAsync(
        CancellationToken ct, string? status = null, bool openOnly = false,
        string? search = null, int take = 200)
    {
        // The search text is lowercased here and each column is lowercased in the query, so
        // matching ignores case.
        var needle = Blank(search)?.ToLowerInvariant();
        var wanted = Blank(status);

        // Each filter turns itself off when its input is null or false, so a call with no
        // arguments returns the newest `take` live tickets.
        var rows = await Live()
            .Where(s => wanted == null || s.Status == wanted)
            .Where(s => !openOnly || (s.Status != "delivered" && s.Status != "cancelled"))
            .Where(s => needle == null
                || s.ServiceNo.ToLower().Contains(needle)
                || s.CustomerName.ToLower().Contains(needle)
                || (s.CustomerPhone != null && s.CustomerPhone.ToLower().Contains(needle))
                || s.DeviceName.ToLower().Contains(needle)
                || (s.SerialNumber != null && s.SerialNumber.ToLower().Contains(needle)))
            .OrderByDescending(s => s.Id)
            .Take(take)
            .ToListAsync(ct);

        // List views carry no event history (`Events` is null).
        return rows.Select(r => ToView(r)).ToList();
    }

    /// <summary>
    /// Dashboard servis sayaçları: açık, tamirde (serviste/dış serviste),
    /// hazır ve bekleyen tahsilat (henüz ödenmemiş + kesin ücret girilmiş
    /// kayıtların toplamı).
    /// </summary>
    public async Task<DeviceServiceStats> StatsAsync(CancellationToken ct)
    {
        // Only three columns are fetched and all counting happens in memory over the live rows.
        var rows = await Live()
            .Select(s => new { s.Status, s.IsPaid, s.FinalCost })
            .ToListAsync(ct);

        return new DeviceServiceStats(
            rows.Count(r => DeviceServiceStatus.IsOpen(r.Status)),
            rows.Count(r => r.Status == "in_service" || r.Status == "external"),
            rows.Count(r => r.Status == "ready"),
            rows.Where(r => !r.IsPaid && r.FinalCost != null).Sum(r => r.FinalCost!.Value));
    }

    public async Task<DeviceServiceView?> GetAsync(long id, CancellationToken ct)
    {
        // Soft-deleted tickets give null here just as missing ones do.
        var row = await Live().FirstOrDefaultAsync(s => s.Id == id, ct);
        if (row == null) return null;

        var events = await _db.DeviceServiceEvents
            .Where(e => e.DeviceServiceId == id)
            .OrderBy(e => e.Id)
            .ToListAsync(ct);

        return ToView(row, events);
    }

    public async Task<DeviceServiceView> UpdateAsync(
        long id, string customerName, string deviceName, CancellationToken ct,
        string? customerPhone = null, string? deviceType = null,
        string? serialNumber = null, string? problem = null,
        decimal? estimatedCost = null, string? notes = null)
    {
        var name = Blank(customerName) ?? throw new InvalidOperationException("Müşteri adı gerekli.");
        var device = Blank(deviceName) ?? throw new InvalidOperationException("Cihaz adı gerekli.");
        // Status, final cost, payment flag and timestamps are not touched here; only
        // `UpdateStatusAsync` and `SetPaidAsync` change those.
        if (estimatedCost < 0) throw new InvalidOperationException("Tahmini ücret negatif olamaz.");

        var row = await Live().FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new InvalidOperationException("Servis kaydı bulunamadı.");

        row.CustomerName = name;
        row.CustomerPhone = Blank(customerPhone);
        row.DeviceType = Blank(deviceType);
        row.DeviceName = device;
        row.SerialNumber = Blank(serialNumber);
        row.Problem = Blank(problem);
        row.EstimatedCost = estimatedCost;
        row.Notes = Blank(notes);

        // No event row is added for a field edit, and the `updated_at` sent is not stored on the
        // row.
        OutboxWriter.Enqueue(_db, row.LocalUuid, "deviceservice.updated", new
        {
            station_id = 1,
            local_id = row.LocalUuid,
            cloud_id = row.CloudId,
            service_no = row.ServiceNo,
            customer_name = row.CustomerName,
            customer_phone = row.CustomerPhone,
            device_type = row.DeviceType,
            device_name = row.DeviceName,
            serial_number = row.SerialNumber,
            problem = row.Problem,
            estimated_cost = row.EstimatedCost,
            notes = row.Notes,
            staff_name = Blank(_station.UserName),
            updated_at = DateTimeOffset.UtcNow.ToString("O"),
        });

        await _db.SaveChangesAsync(ct);
        // Re-reading through `GetAsync` returns the view with its event history; the `ToView(row)`
        // fallback only runs if that lookup finds nothing.
        return (await GetAsync(id, ct)) ?? ToView(row);
    }

    /// <summary>Servis kaydının hareket günlüğü — en eskiden yeniye.</summary>
    public async Task<IReadOnlyList<DeviceServiceEventView>> EventsAsync(long id, CancellationToken ct)
    {
        // The service row itself is not checked, so an unknown id gives an empty list and a
        // soft-deleted ticket still returns its events.
        var events = await _db.DeviceServiceEvents
            .Where(e => e.DeviceServiceId == id)
            .OrderBy(e => e.Id)
            .ToListAsync(ct);
        return events.Select(e => new DeviceServiceEventView(
            e.Id, e.Status, DeviceServiceStatus.Label(e.Status), e.Note, e.StaffName, e.CreatedAt)).ToList();
    }

    public async Task<DeviceServiceView> UpdateStatusAsync(
        long id, string status, CancellationToken ct, string? note = null, decimal? finalCost = null)
    {
        // Any known status is accepted from any current status; no transition order is enforced
        // here.
        if (!DeviceServiceStatus.IsKnown(status))
            throw new InvalidOperationException("Geçersiz servis durumu.");
        // As with estimated cost, a null `finalCost` skips this check.
        if (finalCost < 0) throw new InvalidOperationException("Kesin ücret negatif olamaz.");

        var row = await Live().FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new InvalidOperationException("Servis kaydı bulunamadı.");

        var at = DateTimeOffset.UtcNow;
        row.Status = status;
        // `ReadyAt` keeps the first time the ticket became ready, while `DeliveredAt` is
        // overwritten each time "delivered" is set again.
        if (status == "ready" && row.ReadyAt == null) row.ReadyAt = at;
        if (status == "delivered") row.DeliveredAt = at;
        // Passing no final cost keeps the stored one; a value replaces it.
        if (finalCost != null) row.FinalCost = finalCost;

        // Every status change, even to the same status, appends an event with the same timestamp
        // stored on the row.
        _db.DeviceServiceEvents.Add(NewEvent(row.Id, status, Blank(note), at));

        OutboxWriter.Enqueue(_db, row.LocalUuid, "deviceservice.status_changed", new
        {
            station_id = 1,
            local_id = row.LocalUuid,
            cloud_id = row.CloudId,
            status = row.Status,
            note = Blank(note),
            final_cost = row.FinalCost,
            ready_at = row.ReadyAt?.ToString("O"),
            delivered_at = row.DeliveredAt?.ToString("O"),
            staff_name = Blank(_station.UserName),
            changed_at = DateTimeOffset.UtcNow.ToString("O"),
        });

        await _db.SaveChangesAsync(ct);
        return (await GetAsync(id, ct)) ?? ToView(row);
    }

    /// <summary>
    /// Tahsilat işareti. Gereksiz outbox satırını önlemek için değer zaten
    /// aynıysa hiç işlem yapmaz; yalnızca ödendi işaretlenince outbox'a yazılır.
    /// </summary>
    public async Task<DeviceServiceView> SetPaidAsync(long id, bool isPaid, CancellationToken ct)
    {
        var row = await Live().FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new InvalidOperationException("Servis kaydı bulunamadı.");

        // Returning early also skips the save, so a repeated call changes nothing.
        if (row.IsPaid == isPaid)
            return (await GetAsync(id, ct)) ?? ToView(row);

        row.IsPaid = isPaid;

        // Setting unpaid changes only the local row; the cloud side hears nothing of it.
        if (isPaid)
        {
            OutboxWriter.Enqueue(_db, row.LocalUuid, "deviceservice.paid", new
            {
                station_id = 1,
                local_id = row.LocalUuid,
                cloud_id = row.CloudId,
                is_paid = true,
                final_cost = row.FinalCost,
                paid_at = DateTimeOffset.UtcNow.ToString("O"),
            });
        }

        await _db.SaveChangesAsync(ct);
        return (await GetAsync(id, ct)) ?? ToView(row);
    }

    /// <summary>
    /// Soft silme — kayıt listelerden ve sayaçlardan düşer. Zaten silinmiş
    /// bir kayıt için hiçbir şey yapmaz.
    /// </summary>
    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        // The query deliberately skips `Live()` so an already deleted ticket is found and handled
        // by the check below rather than reported as missing; an unknown id still throws.
        var row = await _db.DeviceServices.FirstOrDefaultAsync(s => s.Id == id, ct)
            ?? throw new InvalidOperationException("Servis kaydı bulunamadı.");

        if (row.DeletedAt != null) return; // zaten silinmiş, idempotent

        row.DeletedAt = DateTimeOffset.UtcNow;

        OutboxWriter.Enqueue(_db, row.LocalUuid, "deviceservice.deleted", new
        {
            station_id = 1,
            local_id = row.LocalUuid,
            cloud_id = row.CloudId,
            deleted_at = row.DeletedAt.Value.ToString("O"),
        });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Silinmemiş (soft delete hariç) kayıtlar.</summary>
    private IQueryable<LocalDeviceService> Live() => _db.DeviceServices.Where(s => s.DeletedAt == null);

    /// <summary>Sıradaki servis numarası: "SRV-" ve en az 3 hane, 001'den başlar.</summary>
    private async Task<string> NextServiceNoAsync(CancellationToken ct)
    {
        // All tickets are read, deleted ones included, so a deleted ticket's number is never
        // handed out again.
        var existing = await _db.DeviceServices
            .Where(s => s.ServiceNo.StartsWith("SRV-"))
            .Select(s => s.ServiceNo)
            .ToListAsync(ct);

        // All digits in the string are joined and parsed: "SRV-012" gives 12, and a value with no
        // digits or too many for an int counts as 0.
        var max = existing
            .Select(no => int.TryParse(new string(no.Where(char.IsDigit).ToArray()), out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();

        // D3 pads to three digits but does not cut: max 12 gives "SRV-013", an empty table gives
        // "SRV-001", and 999 gives "SRV-1000".
        return $"SRV-{(max + 1):D3}";
    }

    private const int TrackingTokenLength = 10;
    /// <summary>
    /// 36 symbols over 10 positions gives the 36^10 space mentioned below.
    /// </summary>
    private const string TokenAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Tahmin edilemez takip kodu üretir. Çakışma olasılığı 36^10 içinde
    /// zaten çok düşük; yine de DB'de var mı diye kontrol edilir, çünkü
    /// sessiz bir çakışma yanlış müşteri durumu gösterebilirdi.
    /// </summary>
    private async Task<string> NewTrackingTokenAsync(CancellationToken ct)
    {
        string token;
        bool taken;
        do
        {
            // The state argument 0 is unused; each character is drawn independently and uniformly
            // from the alphabet with a cryptographic generator.
            token = string.Create(TrackingTokenLength, 0, (span, _) =>
            {
                for (var i = 0; i < span.Length; i++)
                    span[i] = TokenAlphabet[RandomNumberGenerator.GetInt32(TokenAlphabet.Length)];
            });
            // The check covers deleted rows as well, and the loop repeats until an unused token is
            // drawn.
            taken = await _db.DeviceServices.AnyAsync(s => s.TrackingToken == token, ct);
        } while (taken);

        return token;
    }

    /// <summary>
    /// Callers pass the same timestamp they stamp on the row, so event and row times match.
    /// </summary>
    private LocalDeviceServiceEvent NewEvent(long serviceId, string status, string? note, DateTimeOffset at) => new()
    {
        DeviceServiceId = serviceId,
        Status = status,
        Note = note,
        StaffName = Blank(_station.UserName),
        CreatedAt = at,
    };

    private static DeviceServiceView ToView(
        LocalDeviceService s,
        IReadOnlyList<LocalDeviceServiceEvent>? events = null) => new(
        s.Id, s.ServiceNo, s.TrackingToken, s.CustomerName, s.CustomerPhone, s.DeviceType, s.DeviceName,
        s.SerialNumber, s.Problem, s.Status, DeviceServiceStatus.Label(s.Status),
        s.EstimatedCost, s.FinalCost, s.IsPaid, s.ReceivedAt, s.ReadyAt, s.DeliveredAt,
        s.Notes, s.StaffName, s.CreatedAt,
        PendingCloud: s.SyncStatus != SyncStatus.Synced,
        Events: events?.Select(e => new DeviceServiceEventView(
            e.Id, e.Status, DeviceServiceStatus.Label(e.Status), e.Note, e.StaffName, e.CreatedAt)).ToList());

    /// <summary>
    /// Null, empty and whitespace-only input all become null; anything else is trimmed, so "  Ali "
    /// becomes "Ali".
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

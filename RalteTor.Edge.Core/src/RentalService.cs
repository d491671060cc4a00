using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed class RentalService(EdgeDbContext db)
{
    /// <summary>
    /// Tüm cihazlar ve açık (active) kiralamaları — masaüstü "cihaz ekranı" bunu okur.
    /// </summary>
    public async Task<IReadOnlyList<DeviceView>> ListDevicesAsync(CancellationToken ct)
    {
        var devices = await db.Devices.OrderBy(d => d.DeviceNo).ToListAsync(ct);
        var active = await db.Rentals.Where(r => r.Status == "active").ToListAsync(ct);
        // ToDictionary throws if two active rentals share a device, so at most one active rental
        // per device is assumed here.
        var byDevice = active.ToDictionary(r => r.DeviceId);

        return devices.Select(d =>
        {
            // A device with no active rental leaves r null, so the rental id and customer name in
            // the view are null.
            byDevice.TryGetValue(d.Id, out var r);
            return new DeviceView(
                d.Id, d.DeviceNo, d.Name, d.Type, d.Status,
                r?.Id, r?.CustomerName);
        }).ToList();
    }

    /// <summary>
    /// Anlık ücret hesabı YOK: kiralama ücreti <paramref name="amount"/> ile kayıt edilir;
    /// süre dolumunda ek ücret otomatik UYGULANMAZ.
    /// </summary>
    public async Task<RentalView> RentAsync(
        long deviceId,
        string customerName,
        decimal amount,
        int? dueMinutes,
        string? renterPhone,
        CancellationToken ct,
        string? renterIdNumber = null)
    {
        var device = await db.Devices.FindAsync([deviceId], ct)
                     ?? throw new KeyNotFoundException($"device {deviceId} not found");

        if (device.Status != "available")
            throw new InvalidOperationException("Cihaz kiralanabilir durumda değil.");

        var now = DateTimeOffset.UtcNow;
        var rental = new LocalDeviceRental
        {
            DeviceId = deviceId,
            CustomerName = customerName,
            RenterPhone = Blank(renterPhone),
            RenterIdNumber = Blank(renterIdNumber),
            RentedAt = now,
            DueAt = dueMinutes is null ? null : now.AddMinutes(dueMinutes.Value),
            Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero),
            Status = "active"
        };
        db.Rentals.Add(rental);
        // The device is marked rented in the same save as the new rental, so the device and its
        // rental never persist apart.
        device.Status = "rented";

        // The outbox entry is added before SaveChangesAsync, so it is stored in the same save as
        // the rental and the device change.
        OutboxWriter.Enqueue(db, rental.LocalUuid, "rental.created",
            new
            {
                rentalPublicId = 1,
                deviceId,
                customerName = rental.CustomerName,
                renterPhone = rental.RenterPhone,
                renterIdNumber = rental.RenterIdNumber,
                amount = rental.Amount,
                rentedAt = now,
                dueAt = rental.DueAt
            });

        await db.SaveChangesAsync(ct);
        return await ViewAsync(rental.Id, ct);
    }

    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <param name="extraFee">Iade anındaki ek ücret; sıfır = ek ücret yok.
    /// <paramref name="returnCondition"/> "hasarli"/"eksik" ise cihaz arızalı, "bakim"/"maintenance" ise bakımda
    /// olarak işaretlenir; diğer durumlarda cihaz havuza döner.</param>
    public async Task<RentalView> ReturnAsync(long rentalId, decimal extraFee, string? returnCondition, CancellationToken ct)
    {
        // The fee is checked before any lookup, so a negative fee fails even for an unknown rental
        // id.
        if (extraFee < 0) throw new InvalidOperationException("Ek ücret negatif olamaz.");

        var rental = await db.Rentals.FindAsync([rentalId], ct)
                     ?? throw new KeyNotFoundException($"rental {rentalId} not found");
        // A second return of the same rental is a no-op that returns the current view, so no
        // duplicate outbox entry is queued.
        if (rental.Status == "returned") return await ViewAsync(rentalId, ct);

        rental.ReturnedAt = DateTimeOffset.UtcNow;
        rental.Status = "returned";
        rental.ExtraFee = decimal.Round(extraFee, 2, MidpointRounding.AwayFromZero);
        rental.ReturnCondition = returnCondition;
        // A missing device does not block the return; only the rental row and outbox entry are
        // written then.
        var device = await db.Devices.FindAsync([rental.DeviceId], ct);
        if (device is not null)
            device.Status = ResolveReturnStatus(returnCondition);

        OutboxWriter.Enqueue(db, rental.LocalUuid, "rental.returned", new
        {
            deviceId = rental.DeviceId,
            returnedAt = rental.ReturnedAt,
            rentAmount = rental.Amount,
            extraFee = rental.ExtraFee,
            returnCondition = returnCondition
        });

        await db.SaveChangesAsync(ct);
        return await ViewAsync(rentalId, ct);
    }

    /// <summary>
    /// The match is exact and case-sensitive; null or any other text returns the device to
    /// "available".
    /// </summary>
    private static string ResolveReturnStatus(string? condition) => condition switch
    {
        "hasarli" or "eksik" => "faulty",
        "bakim" or "maintenance" => "maintenance",
        _ => "available"
    };

    /// <summary>
    /// Kiralamayı ödendi olarak işaretler; zaten ödenmişse değişiklik yapmaz.
    /// </summary>
    public async Task<RentalView> MarkPaidAsync(long rentalId, string? paymentMethod, CancellationToken ct)
    {
        var rental = await db.Rentals.FindAsync([rentalId], ct)
                     ?? throw new KeyNotFoundException($"rental {rentalId} not found");
        // Paying twice keeps the first payment method and queues nothing new.
        if (rental.IsPaid) return await ViewAsync(rentalId, ct);

        rental.IsPaid = true;
        rental.PaymentMethod = paymentMethod;
        // The money taken goes into the open shift's drawer as a sale, like a ticket or session
        // payment; a rental left on credit (it names no customer) takes none.
        if (!PaymentMethods.NeedsCustomer(paymentMethod))
        {
            var payment = new LocalPayment
            {
                Amount = rental.Amount + rental.ExtraFee, DiscountAmount = 0, Method = paymentMethod ?? "", TakenAt = DateTimeOffset.UtcNow,
            };
            db.Payments.Add(payment);
            await PaymentRouter.SettleAsync(db, payment, paymentMethod ?? "", null, null, null, ct);
        }

        OutboxWriter.Enqueue(db, rental.LocalUuid, "rental.paid", new
        {
            rentalId,
            isPaid = true,
            paymentMethod = paymentMethod
        });

        await db.SaveChangesAsync(ct);
        return await ViewAsync(rentalId, ct);
    }

    /// <summary>
    /// Ödenmemiş cihaz kiralamaları (en yeni ilk, en çok 500) — desktop "Ödenmedi" sayfası bunu okur.
    /// </summary>
    public async Task<IReadOnlyList<RentalView>> ListUnpaidAsync(CancellationToken ct)
    {
        // All unpaid rows are loaded and sorted in memory, so the 500 cap limits only the result,
        // not what is read.
        var unpaid = await db.Rentals.Where(r => !r.IsPaid).ToListAsync(ct);
        var newestFirst = unpaid.OrderByDescending(r => r.RentedAt).Take(500).ToList();
        var views = new List<RentalView>(newestFirst.Count);
        foreach (var r in newestFirst)
            views.Add(await ToViewAsync(r, ct));
        return views;
    }

    /// <summary>
    /// Tüm oyun cihazı kiralamaları (en yeni ilk, en çok 500) — desktop "Cihaz
    /// Raporu" sayfası bunu okur. openOnly=true sadece aktif olanlar.
    /// </summary>
    public async Task<IReadOnlyList<RentalView>> ListRentalsAsync(bool openOnly, CancellationToken ct)
    {
        var q = db.Rentals.AsQueryable();
        if (openOnly) q = q.Where(r => r.Status == "active");
        // Ordering and the 500 cap run in memory after every matching row is loaded.
        var list = (await q.ToListAsync(ct)).OrderByDescending(r => r.RentedAt).Take(500).ToList();
        var views = new List<RentalView>(list.Count);
        foreach (var r in list)
            views.Add(await ToViewAsync(r, ct));
        return views;
    }

    private async Task<RentalView> ViewAsync(long id, CancellationToken ct)
    {
        // FirstAsync throws if the id is gone, unlike FindAsync in the public methods.
        var r = await db.Rentals.FirstAsync(x => x.Id == id, ct);
        return await ToViewAsync(r, ct);
    }

    /// <summary>
    /// Ortak projeksiyon — ViewAsync ve ListRentalsAsync aynı hesabı kullanır.
    /// RemainingMinutes = DueAt - now (dakika); Overdue = süre geçmiş (kalan &lt; 0).
    /// </summary>
    private async Task<RentalView> ToViewAsync(LocalDeviceRental r, CancellationToken ct)
    {
        var device = await db.Devices.FindAsync([r.DeviceId], ct);
        int? remaining = null;
        var overdue = false;
        if (r.Status == "active" && r.DueAt is { } due)
        {
            // Rounded to whole minutes, away from zero: 2.5 minutes left gives 3, and 0.5 minutes
            // overdue gives -1.
            remaining = (int)Math.Round((due - DateTimeOffset.UtcNow).TotalMinutes, MidpointRounding.AwayFromZero);
            // Only an overdue rental sets overdue; a returned rental or one with no due time
            // leaves remaining null and overdue false.
            overdue = remaining < 0;
        }
        return new RentalView(
            r.Id, r.DeviceId, device?.Name, r.CustomerName,
            r.RentedAt, r.ReturnedAt, r.Amount, r.Status,
            remaining, overdue, r.ExtraFee, r.IsPaid, r.PaymentMethod,
            r.RenterPhone, r.RenterIdNumber);
    }
}

/*
 * Collects leftover items from till modules that are switched off, each with the action keys still
 * allowed on it. ListAsync checks each module switch in turn. Only for a switch that is off does
 * it pull items from the rental, device service or catalog services or from the database. Each
 * item is mapped through Record, which stamps the module's cloud key and label.
 */
using System.Globalization;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;
namespace RalteTor.Edge.Core;
public sealed class ClosedModuleRecordService(EdgeDbContext db, RentalService rentals, DeviceServiceService deviceServices,
    CatalogManageService catalog)
{
    /// <summary>
    /// Money and reservation dates are formatted with Turkish culture whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    public async Task<IReadOnlyList<ClosedModuleRecord>> ListAsync(ModuleSwitches modules, CancellationToken ct)
    {
        var records = new List<ClosedModuleRecord>();
        // Keeps rentals still out or still unpaid; a returned, paid rental has nothing left to
        // close.
        if (!modules.IsOn(TillModule.Rentals))
            records.AddRange((await rentals.ListRentalsAsync(false, ct))
                .Where(static rental => rental.Status == "active" || !rental.IsPaid).Select(RentalRecord));
        // Cancelled jobs are dropped even when unpaid; other jobs stay while open or unpaid.
        if (!modules.IsOn(TillModule.Services))
            records.AddRange((await deviceServices.ListAsync(ct)).Where(static job => job.Status != "cancelled"
                && (DeviceServiceStatus.IsOpen(job.Status) || !job.IsPaid)).Select(ServiceRecord));
        if (!modules.IsOn(TillModule.Reservations))
            records.AddRange(await OpenReservationsAsync(ct));
        // Only active promotions and campaigns are listed, each offering just its deactivate
        // action.
        if (!modules.IsOn(TillModule.CustomerExperience))
        {
            records.AddRange((await catalog.ListPromotionsAsync(ct)).Where(static promotion => promotion.IsActive)
                .Select(promotion => Record(TillModule.CustomerExperience, promotion.Id, promotion.Name, "Etkin promosyon", "promotion.deactivate")));
            records.AddRange((await catalog.ListCustomerCampaignsAsync(ct)).Where(static campaign => campaign.IsActive)
                .Select(campaign => Record(TillModule.CustomerExperience, campaign.Id, campaign.Name, "Etkin müşteri kampanyası", "campaign.deactivate")));
        }
        // Order follows the checks above; the list is empty when every module is on.
        return records;
    }
    private static ClosedModuleRecord RentalRecord(RentalView rental)
    {
        var returned = rental.Status != "active";
        // A returned rental offers no return action; the filter in ListAsync keeps returned
        // rentals only when unpaid, so they still get the pay action.
        var actions = returned ? [] : new List<string> { "rental.return" };
        if (!rental.IsPaid) actions.Add("rental.pay");
        // A null device name falls back to the device id; the shown sum adds the extra fee, so 100
        // + 25 gives ₺125,00.
        return Record(TillModule.Rentals, rental.Id, rental.DeviceName ?? $"Cihaz #{rental.DeviceId}",
            $"{rental.CustomerName ?? "Müşteri yok"} · {Money(rental.Amount + rental.ExtraFee)} · {(returned ? "iade alındı, ödenmedi" : rental.IsPaid ? "kirada, ödendi" : "kirada, ödenmedi")}",
            actions.ToArray());
    }
    private static ClosedModuleRecord ServiceRecord(DeviceServiceView job)
    {
        // Open jobs can be delivered or cancelled; a closed job gets only the paid action, and
        // only when unpaid.
        var actions = DeviceServiceStatus.IsOpen(job.Status) ? new List<string> { "service.deliver", "service.cancel" } : [];
        if (!job.IsPaid) actions.Add("service.paid");
        var detail = $"{job.ServiceNo} · {job.CustomerName} · {job.StatusLabel}" + (job.IsPaid ? "" : " · ödenmedi");
        return Record(TillModule.Services, job.Id, job.DeviceName, detail, actions.ToArray());
    }
    private async Task<IEnumerable<ClosedModuleRecord>> OpenReservationsAsync(CancellationToken ct)
    {
        // All reservations are loaded, then pending ones are filtered in memory, oldest ReservedAt
        // first.
        var reservations = (await db.Reservations.AsNoTracking().ToListAsync(ct))
            .Where(static reservation => ReservationStatus.IsPending(reservation.Status))
            .OrderBy(static reservation => reservation.ReservedAt).ToList();
        var tableIds = reservations.Where(static reservation => reservation.TableId.HasValue)
            .Select(static reservation => reservation.TableId!.Value).Distinct().ToList();
        // One query fetches names for the distinct table ids at once.
        var tableNames = await db.Tables.AsNoTracking().Where(table => tableIds.Contains(table.Id))
            .ToDictionaryAsync(static table => table.Id, static table => table.Name, ct);
        return reservations.Select(reservation =>
        {
            // A missing table id and an id with no matching table both show "Masa yok".
            var table = reservation.TableId is { } tableId && tableNames.TryGetValue(tableId, out var name) ? name : "Masa yok";
            return Record(TillModule.Reservations, reservation.Id, reservation.CustomerName,
                $"{table} · {reservation.ReservedAt.ToLocalTime().ToString("dd MMM HH:mm", Tr)} · {reservation.PartySize} kişi", "reservation.cancel");
        });
    }
    private static ClosedModuleRecord Record(TillModule module, long id, string title, string detail, params string[] actions)
        => new(TillModules.CloudKey(module), TillModules.Label(module), id, title, detail, actions);
    /// <summary>
    /// For example, 1234.5 becomes ₺1.234,50.
    /// </summary>
    private static string Money(decimal amount) => "₺" + amount.ToString("N2", Tr);
}

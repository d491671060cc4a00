using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;

namespace RalteTor.Edge.Core;

public sealed partial class ConfigSyncService
{
    // Aplica o cliente vindo do Cloud no snapshot local, sem sobrescrever edições locais
    // de perfil nem saldo/pontos ainda pendentes no outbox.
    private static async Task<SnapshotCustomer> UpsertSnapshotCustomerAsync(
        EdgeDbContext db, CustomerDto c, DateTimeOffset now,
        IReadOnlySet<string>? pendingProfileEditUuids, bool? hasUnsyncedMoneyEvents, CancellationToken ct)
    {
        // Outbox keys are "uuid:suffix"; only the part before the first colon is matched against
        // LocalUuid. Callers syncing many customers pass the set in to avoid one query each.
        IReadOnlySet<string> pendingProfileEdits = pendingProfileEditUuids ?? (await db.Outbox
                .Where(o => o.SyncedAt == null && o.EventType == "customer.updated")
                .Select(o => o.IdempotencyKey)
                .ToListAsync(ct))
            .Select(key => key.Split(':', 2)[0])
            .ToHashSet(StringComparer.Ordinal);

        // Any unsynced balance or points event blocks Cloud money values for every customer, not
        // only this one.
        var hasMoneyPending = hasUnsyncedMoneyEvents ?? await db.Outbox.AnyAsync(
            o => o.SyncedAt == null
                 && (o.EventType.StartsWith("customer.balance.") || o.EventType.StartsWith("customer.points.")), ct);

        // FindAsync checks tracked entities first, so a customer added earlier in the same unit of
        // work is found here rather than inserted twice.
        var entity = await db.Customers.FindAsync(new object[] { c.Id }, ct);
        var isNew = entity == null;
        if (entity == null)
        {
            entity = new SnapshotCustomer { Id = c.Id };
            db.Customers.Add(entity);
        }
        else
        {
            // An entity found but still in Added state was created in this batch and has no
            // uploaded history, so it is treated as new.
            isNew = db.Entry(entity).State == EntityState.Added;
        }

        // Edição de perfil local ainda não enviada: preserva os dados locais.
        var hasPendingEdit = !isNew && entity.LocalUuid is { } uuid && pendingProfileEdits.Contains(uuid);
        if (!hasPendingEdit)
        {
            entity.Name = c.Name;
            // Null or blank Cloud fields keep the local value instead of clearing it; Name is
            // always overwritten.
            if (c.BirthDate.HasValue)
                entity.BirthDate = c.BirthDate;
            if (!string.IsNullOrWhiteSpace(c.Phone))
                entity.Phone = c.Phone.Trim();
            if (!string.IsNullOrWhiteSpace(c.Email))
                entity.Email = c.Email.Trim();
            if (!string.IsNullOrWhiteSpace(c.Notes))
                entity.Notes = c.Notes;
        }

        // Portal code, QR hash and tier are Cloud-owned and applied even over pending local edits.
        entity.PortalCode = c.PortalCode;
        entity.QrTokenHash = c.QrTokenHash;
        entity.LoyaltyTierName = string.IsNullOrWhiteSpace(c.LoyaltyTierName) ? null : c.LoyaltyTierName.Trim();

        // Saldo/pontos só vêm do Cloud quando não há movimentação local pendente.
        if (isNew || !hasMoneyPending)
        {
            entity.Balance = c.Balance;
            entity.LoyaltyPoints = c.LoyaltyPoints;
            entity.BonusMinutes = c.BonusMinutes;
        }

        entity.SyncedAt = now;
        return entity;
    }

    private enum ProgramWriteSource
    {
        Pull = 0,
        Accepted = 1,
        CloudCurrent = 2,
    }
}

public sealed record CouponValidation(bool Valid, decimal Discount, string Message, string? Code, string? Name);

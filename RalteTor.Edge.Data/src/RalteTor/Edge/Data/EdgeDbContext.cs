using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Data;

public class EdgeDbContext : DbContext
{
    private const string SqliteTimestampFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFFzzz";

    public EdgeDbContext(DbContextOptions<EdgeDbContext> options) : base(options) { }

    public DbSet<SnapshotTable>           Tables         => Set<SnapshotTable>();
    public DbSet<SnapshotTableCategory>   TableCategories => Set<SnapshotTableCategory>();
    public DbSet<SnapshotTariff>        Tariffs         => Set<SnapshotTariff>();
    public DbSet<SnapshotTariffSchedule> TariffSchedules => Set<SnapshotTariffSchedule>();
    public DbSet<SnapshotProduct>         Products       => Set<SnapshotProduct>();
    public DbSet<SnapshotProductCategory> ProductCategories => Set<SnapshotProductCategory>();
    public DbSet<SnapshotRecipeItem>      RecipeItems    => Set<SnapshotRecipeItem>();
    public DbSet<SnapshotCustomer>        Customers      => Set<SnapshotCustomer>();
    // Read-only device snapshot for the picker.
    public DbSet<SnapshotDevice>          Devices        => Set<SnapshotDevice>();
    // Campaign definitions + the visit-discount
    // program (+ tiers) and per-customer campaign snapshots.
    public DbSet<SnapshotCoupon>              Coupons              => Set<SnapshotCoupon>();
    public DbSet<SnapshotPromotion>           Promotions           => Set<SnapshotPromotion>();
    public DbSet<SnapshotVisitDiscountProgram> VisitDiscountPrograms => Set<SnapshotVisitDiscountProgram>();
    public DbSet<SnapshotVisitDiscountTier>    VisitDiscountTiers    => Set<SnapshotVisitDiscountTier>();
    public DbSet<SnapshotCustomerCampaign>    CustomerCampaigns    => Set<SnapshotCustomerCampaign>();
    // Game-exchange catalogue snapshot (picker feed).
    public DbSet<SnapshotGame>                Games                => Set<SnapshotGame>();
    // Shared operator-override credential mirror.
    public DbSet<SnapshotOverrideCredential>  OverrideCredentials  => Set<SnapshotOverrideCredential>();
    public DbSet<LocalDeviceRental> Rentals => Set<LocalDeviceRental>();
    // LOCAL ledgers + shifts + reservations + stock.
    public DbSet<LocalBalanceMovement> BalanceMovements => Set<LocalBalanceMovement>();
    public DbSet<LocalSession>           Sessions       => Set<LocalSession>();
    public DbSet<LocalOrder>             Orders         => Set<LocalOrder>();
    public DbSet<LocalOrderItem>         OrderItems     => Set<LocalOrderItem>();
    public DbSet<LocalPayment>           Payments       => Set<LocalPayment>();
    public DbSet<LocalReceivable>        Receivables    => Set<LocalReceivable>();
    public DbSet<LocalShift>             Shifts         => Set<LocalShift>();
    public DbSet<LocalCashMovement>       CashMovements   => Set<LocalCashMovement>();
    public DbSet<LocalReservation>        Reservations    => Set<LocalReservation>();
    public DbSet<LocalStockMovement>      StockMovements  => Set<LocalStockMovement>();
    // Local operational expense ledger.
    public DbSet<LocalExpense>            Expenses        => Set<LocalExpense>();
    public DbSet<LocalWaitingCustomer>    WaitingCustomers => Set<LocalWaitingCustomer>();
    public DbSet<LocalLoyaltyMovement>    LoyaltyMovements => Set<LocalLoyaltyMovement>();
    // IP log.
    public DbSet<LocalIpLog>              IpLogs          => Set<LocalIpLog>();
    public DbSet<LocalTicket>             Tickets         => Set<LocalTicket>();
    public DbSet<LocalTerminalState>      TerminalStates  => Set<LocalTerminalState>();
    // Coupon Editor — offline per-customer coupon redemptions.
    public DbSet<LocalCouponUsage>        CouponUsages    => Set<LocalCouponUsage>();
    // Per-player per-promotion redemption counter.
    public DbSet<LocalPromotionRedemption> PromotionRedemptions => Set<LocalPromotionRedemption>();
    public DbSet<LocalSessionTransfer>    SessionTransfers => Set<LocalSessionTransfer>();
    // Session Detail Window — ordered tariff timeline + reversals.
    public DbSet<LocalSessionTariffPeriod> SessionTariffPeriods => Set<LocalSessionTariffPeriod>();
    public DbSet<LocalReversal>           Reversals       => Set<LocalReversal>();
    public DbSet<LocalActivityLog>        ActivityLogs    => Set<LocalActivityLog>();
    // Local game-exchange rows.
    public DbSet<LocalGameExchange>       GameExchanges       => Set<LocalGameExchange>();
    public DbSet<LocalGameExchangeItem>   GameExchangeItems   => Set<LocalGameExchangeItem>();
    // Repair/Service mode — service intake, timeline events, commands.
    public DbSet<LocalDeviceService>      DeviceServices      => Set<LocalDeviceService>();
    public DbSet<LocalDeviceServiceEvent> DeviceServiceEvents => Set<LocalDeviceServiceEvent>();
    public DbSet<LocalConsoleDevice>      Consoles            => Set<LocalConsoleDevice>();
    public DbSet<LocalConsoleCommand>     ConsoleCommands     => Set<LocalConsoleCommand>();
    // PSN/PlayStation game-load accounts.
    public DbSet<LocalPsnAccount>         PsnAccounts         => Set<LocalPsnAccount>();
    // Gamepad assets + gamepad service records.
    public DbSet<LocalGamepadAsset>       GamepadAssets          => Set<LocalGamepadAsset>();
    public DbSet<LocalGamepadServiceRecord> GamepadServiceRecords => Set<LocalGamepadServiceRecord>();
    // LAN tournaments + participants + bracket matches.
    public DbSet<LocalTournament>              Tournaments            => Set<LocalTournament>();
    public DbSet<LocalTournamentParticipant>   TournamentParticipants => Set<LocalTournamentParticipant>();
    public DbSet<LocalTournamentMatch>         TournamentMatches      => Set<LocalTournamentMatch>();
    // Issue & complaint system.
    public DbSet<LocalSupportTicket>      SupportTickets      => Set<LocalSupportTicket>();
    public DbSet<LocalSupportAttachment>  SupportAttachments  => Set<LocalSupportAttachment>();
    public DbSet<OutboxEvent>       Outbox         => Set<OutboxEvent>();
    // Smart Tariff Editor mutation truth must commit atomically with the
    // matching cached tariff snapshot and outbox row.
    public DbSet<TariffMutation>   TariffMutations  => Set<TariffMutation>();
    public DbSet<TariffSyncConflict> TariffSyncConflicts => Set<TariffSyncConflict>();
    public DbSet<CatalogMutation>     CatalogMutations     => Set<CatalogMutation>();
    public DbSet<CatalogSyncConflict> CatalogSyncConflicts => Set<CatalogSyncConflict>();
    // Customer inbox items (unique per kind + cloud request id).
    public DbSet<CustomerInboxItem> CustomerInboxItems => Set<CustomerInboxItem>();
    // Local inbox messages and sync log.
    public DbSet<InboxMessage> Inbox => Set<InboxMessage>();
    public DbSet<SyncLog>      SyncLogs    => Set<SyncLog>();
    // Edge-agent liveness row (latest heartbeat).
    public DbSet<AgentHeartbeat>  AgentHeartbeats  => Set<AgentHeartbeat>();
    // The device an agent manages
    // (AgentId → StationId) and its dispatched-command ledger.
    public DbSet<AgentDevice>   AgentDevices   => Set<AgentDevice>();
    public DbSet<AgentCommand>  AgentCommands  => Set<AgentCommand>();
    // Generic edge key/value.
    public DbSet<EdgeMeta>          Meta           => Set<EdgeMeta>();
    public DbSet<LocalStaffPattern> StaffPatterns  => Set<LocalStaffPattern>();


    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<LocalSession>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalOrder>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalPayment>().HasIndex(x => x.LocalUuid).IsUnique();
        // Whole-flow idempotency: the same key must never produce two payments.
        b.Entity<LocalPayment>().HasIndex(x => x.IdempotencyKey).IsUnique();
        b.Entity<LocalReceivable>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalReceivable>().HasIndex(x => x.CustomerId);
        b.Entity<LocalPayment>().HasIndex(x => x.ReceivableId);
        b.Entity<LocalShift>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalDeviceRental>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalReservation>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalStockMovement>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalBalanceMovement>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalCashMovement>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalExpense>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalSupportTicket>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalSupportAttachment>().HasIndex(x => x.AttachmentUuid).IsUnique();
        b.Entity<LocalSupportAttachment>().HasIndex(x => x.TicketLocalUuid);
        b.Entity<LocalWaitingCustomer>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalLoyaltyMovement>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalIpLog>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalTicket>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalTicket>().HasIndex(x => x.Barcode).IsUnique();
        b.Entity<LocalPsnAccount>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalGamepadAsset>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalGamepadServiceRecord>().HasIndex(x => x.LocalUuid).IsUnique();

        // The unique idempotency key stops a retried operation from queuing the same event twice;
        // a duplicate makes the whole save fail, chain rows included.
        b.Entity<OutboxEvent>().HasIndex(x => x.IdempotencyKey).IsUnique();
        // Supports scanning for rows not yet synced.
        b.Entity<OutboxEvent>().HasIndex(x => x.SyncedAt);
        b.Entity<LocalSession>().HasIndex(x => x.Status);

        // ----- Smart Tariff Editor offline authoring ------------------
        b.Entity<TariffMutation>().HasIndex(x => new { x.TariffPublicId, x.Id });
        b.Entity<TariffMutation>().HasIndex(x => new { x.State, x.NextAttemptAt });
        b.Entity<SnapshotTariff>().HasIndex(x => x.PublicId).IsUnique();
        b.Entity<TariffSyncConflict>()
            .HasIndex(x => new { x.TariffPublicId, x.State });
        b.Entity<CatalogMutation>()
            .HasIndex(x => new { x.EntityType, x.EntityPublicId, x.Id });
        b.Entity<CatalogMutation>().HasIndex(x => new { x.State, x.NextAttemptAt });
        b.Entity<CatalogSyncConflict>().HasIndex(x => new
        {
            x.EntityType,
            x.EntityPublicId,
            x.State,
        });
        b.Entity<SnapshotProduct>().HasIndex(x => x.PublicId).IsUnique();
        b.Entity<SnapshotProductCategory>().HasIndex(x => x.PublicId).IsUnique();
        // Gaming Cafe Tables — PublicId is the stable table identity;
        // tables default to active.
        b.Entity<SnapshotTable>().HasIndex(x => x.PublicId).IsUnique();
        // Rows inserted without an explicit IsActive value are stored as active.
        b.Entity<SnapshotTable>()
            .Property(x => x.IsActive).HasDefaultValue(true);

        b.Entity<SnapshotPromotion>().HasIndex(x => x.PublicId).IsUnique();

        // Per-customer campaign snapshot row.
        b.Entity<SnapshotCustomerCampaign>().HasIndex(x => x.PublicId).IsUnique();

        // Singleton heartbeat row — AgentId is the natural key.
        b.Entity<AgentHeartbeat>().HasKey(x => x.AgentId);

        // Coupon Editor — offline per-customer coupon redemptions.
        b.Entity<LocalCouponUsage>()
            .HasIndex(x => new { x.CouponId, x.CustomerId });
        b.Entity<LocalCouponUsage>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalPromotionRedemption>()
            .HasIndex(x => new { x.PromotionId, x.CustomerId });

        b.Entity<LocalPromotionRedemption>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalSessionTransfer>().HasIndex(x => x.LocalUuid).IsUnique();

        // Session Detail Window.
        b.Entity<LocalSessionTariffPeriod>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalSessionTariffPeriod>()
            .HasIndex(x => new { x.SessionId, x.Id });
        b.Entity<LocalReversal>().HasIndex(x => x.LocalUuid).IsUnique();
        // Activity Reporting — newest-first page scan; Action narrowing.
        b.Entity<LocalActivityLog>()
            .HasIndex(x => x.CreatedAt).IsDescending();
        b.Entity<LocalActivityLog>().HasIndex(x => x.Action);
        // SQLite orders timestamps as text: store one fixed UTC format so
        // text order matches instant order, and parse it back on read.
        b.Entity<LocalActivityLog>()
            .Property(x => x.CreatedAt)
            .HasConversion(
                x => x.ToUniversalTime().ToString(
                    SqliteTimestampFormat,
                    System.Globalization.CultureInfo.InvariantCulture),
                x => DateTimeOffset.Parse(
                    x,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal));
        // Console terminal state.
        b.Entity<LocalTerminalState>().HasKey(x => x.StationId);
        b.Entity<LocalTerminalState>().HasIndex(x => x.Status);

        // One row per agent; the command
        // ledger is looked up by agent and delivery time.
        b.Entity<AgentDevice>().HasKey(x => x.AgentId);
        // AgentId is the key, so each agent has one device row; the station lookup is only
        // indexed, not unique.
        b.Entity<AgentDevice>().HasIndex(x => x.StationId);
        b.Entity<AgentCommand>()
            .HasIndex(x => new { x.AgentId, x.DeliveredAt });

        // Generic edge key/value.
        b.Entity<EdgeMeta>().HasKey(x => x.Key);

        // Shared operator-override mirror — keyed by the cloud credential id.
        b.Entity<LocalStaffPattern>().HasKey(x => x.CredentialId);
        // CredentialId is the cloud credential id and must be set by the caller.
        b.Entity<LocalStaffPattern>()
            .Property(x => x.CredentialId).ValueGeneratedNever();
        // The cloud id is preserved, so the value gets no db generator.
        b.Entity<SnapshotVisitDiscountProgram>()
            .Property(x => x.Id).ValueGeneratedNever();
        // Only one tier can exist for each visit number.
        b.Entity<SnapshotVisitDiscountTier>()
            .HasIndex(x => x.VisitNumber).IsUnique();
        b.Entity<LocalGameExchange>().HasIndex(x => x.LocalUuid).IsUnique();
        // ExchangeNo must be unique across stored exchanges; a duplicate fails the save.
        b.Entity<LocalGameExchange>().HasIndex(x => x.ExchangeNo).IsUnique();
        // Deleting an exchange also deletes its items, the same as for an order and its items.
        b.Entity<LocalGameExchange>()
            .HasMany(e => e.Items)
            .WithOne()
            .HasForeignKey(i => i.ExchangeId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<LocalOrder>()
            .HasMany(o => o.Items)
            .WithOne()
            .HasForeignKey(i => i.OrderId)
            .OnDelete(DeleteBehavior.Cascade);

        // Repair/Service mode — ServiceNo and TrackingToken are unique
        // customer-facing handles; LocalUuid is the at-least-once merge key.
        b.Entity<LocalDeviceService>().HasIndex(x => x.ServiceNo).IsUnique();
        // TrackingToken must be unique, so a duplicate token is rejected when saved.
        b.Entity<LocalDeviceService>().HasIndex(x => x.TrackingToken).IsUnique();
        b.Entity<LocalDeviceService>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalDeviceService>().HasIndex(x => x.Status);
        b.Entity<LocalDeviceServiceEvent>().HasIndex(x => x.DeviceServiceId);

        // Console/Host Info: each managed host has one unique HostId;
        // commands are keyed independently so a retry cannot duplicate an action.
        b.Entity<LocalConsoleDevice>().HasIndex(x => x.HostId).IsUnique();
        b.Entity<LocalConsoleDevice>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalConsoleDevice>().HasIndex(x => x.LastSeenAt);

        b.Entity<LocalConsoleCommand>().HasIndex(x => x.IdempotencyKey).IsUnique();
        b.Entity<LocalConsoleCommand>().HasIndex(x => x.PublicId).IsUnique();
        // At most one queued or dispatched command per console.
        b.Entity<LocalConsoleCommand>()
            .HasIndex(x => x.ConsoleDeviceId)
            .IsUnique()
            .HasFilter("\"State\" IN (" +
                ((int)ConsoleCommandState.Queued) + ", " +
                ((int)ConsoleCommandState.Running) + ")");
        b.Entity<LocalConsoleCommand>()
            .HasIndex(x => new { x.State, x.DueAt });

        // Tournaments.
        b.Entity<LocalTournament>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalTournamentParticipant>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalTournamentParticipant>().HasIndex(x => x.TournamentId);
        b.Entity<LocalTournamentMatch>().HasIndex(x => x.LocalUuid).IsUnique();
        b.Entity<LocalTournamentMatch>().HasIndex(x => x.TournamentId);

        // Customer inbox — one item per kind and cloud request.
        b.Entity<CustomerInboxItem>()
            .HasIndex(x => new { x.Kind, x.CloudRequestId }).IsUnique();
        b.Entity<CustomerInboxItem>().HasIndex(x => x.Status);
        b.Entity<CustomerInboxItem>().HasIndex(x => x.SessionUuid);
    }

    // ----- Outbox chain holds-back ------------------------
    // Every new outbox row goes through this facade, which records it
    // for chain stamping at SaveChanges. Holding the row back until save
    // also means an Add that is later discarded never burns a chain seq.
    private readonly List<OutboxEvent> _unchainedOutbox = new();

    /// Track a fresh outbox row: added to the set + pending for chaining.
    public void AddChained(OutboxEvent row)
    {
        // Adding the row straight to Outbox would skip the pending list, so the row would be saved
        // without a Seq or ChainHash. New outbox rows must go through this method.
        Outbox.Add(row);
        _unchainedOutbox.Add(row);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Only rows still in the Added state are chained; a row that was detached or dropped
        // before save is skipped, so it never takes a sequence number.
        var pending = UnchainedRows();
        if (pending.Count == 0)
            return base.SaveChanges(acceptAllChangesOnSuccess);
        // If a caller already holds a transaction, the tail read and the insert run inside it and
        // commit with it. Opening a second transaction here would fail. Without a relational
        // provider there is no transaction to open, so stamping is done without one.
        if (!Database.IsRelational() || Database.CurrentTransaction is not null)
        {
            StampChain(pending);
            return FinishChained(base.SaveChanges(acceptAllChangesOnSuccess));
        }
        // The tail read in StampChain and the insert of the new rows share this transaction, so
        // the new rows extend the tail that was read in the same unit of work. If the save throws,
        // the disposed transaction rolls back and no partial chain is stored.
        using var transaction = Database.BeginTransaction();
        StampChain(pending);
        var saved = base.SaveChanges(acceptAllChangesOnSuccess);
        // The pending list is cleared only after commit; on an exception it stays filled, so a
        // retried save stamps the same rows again from a freshly read tail.
        transaction.Commit();
        return FinishChained(saved);
    }

    public override async Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Mirrors SaveChanges step for step; keep the two paths in sync, or sync and async callers
        // would chain rows differently.
        var pending = UnchainedRows();
        if (pending.Count == 0)
            return await base.SaveChangesAsync(
                acceptAllChangesOnSuccess, cancellationToken);
        // An ambient transaction owns commit and rollback here, so this method must not open or
        // commit one itself.
        if (!Database.IsRelational() || Database.CurrentTransaction is not null)
        {
            StampChain(pending);
            return FinishChained(await base.SaveChangesAsync(
                acceptAllChangesOnSuccess, cancellationToken));
        }
        // The transaction is opened before the tail read so the stamped sequence matches what is
        // stored when the rows are written.
        await using var transaction =
            await Database.BeginTransactionAsync(cancellationToken);
        StampChain(pending);
        var saved = await base.SaveChangesAsync(
            acceptAllChangesOnSuccess, cancellationToken);
        // The cancellation token reaches the commit too; a cancel before commit rolls the whole
        // save back, chain rows included.
        await transaction.CommitAsync(cancellationToken);
        return FinishChained(saved);
    }

    /// <summary>
    /// Filters on the tracked state at save time instead of trusting the list, because an
    /// AddChained row may since have been detached.
    /// </summary>
    private List<OutboxEvent> UnchainedRows() =>
        _unchainedOutbox
            .Where(row => Entry(row).State == EntityState.Added)
            .ToList();

    /// <summary>
    /// Assigns consecutive Seq values and hash-links each row to the one before it, in the order
    /// the rows were passed to AddChained. Each hash covers the previous hash, the sequence, the
    /// idempotency key, the event type and the payload. Any later change to one of those fields, or
    /// a gap, breaks every hash after it.
    /// </summary>
    private void StampChain(IReadOnlyList<OutboxEvent> rows)
    {
        // Resume the chain after the last stored row, read untracked so
        // the seed comes from the stored values.
        var tail = Outbox.AsNoTracking()
            .OrderByDescending(row => row.Seq)
            .ThenByDescending(row => row.Id)
            .Select(row => new { row.Seq, row.ChainHash })
            .FirstOrDefault();
        // An empty outbox starts at 0, so the first row gets Seq 1 and a null previous hash.
        // Example: if the tail has Seq 41, three pending rows get 42, 43 and 44, and each hash
        // links to the one before it.
        long seq = tail?.Seq ?? 0;
        string? prev = tail?.ChainHash;
        foreach (var row in rows)
        {
            seq++;
            row.Seq = seq;
            row.ChainHash = OutboxChain.ComputeHash(
                prev, seq, row.IdempotencyKey, row.EventType, row.PayloadJson);
            // Each row's hash becomes the seed for the next one, so the order of the rows decides
            // every hash after the first.
            prev = row.ChainHash;
        }
    }

    /// <summary>
    /// Runs only after a successful save, so rows that reached the database are never stamped a
    /// second time by a later save.
    /// </summary>
    private int FinishChained(int saved)
    {
        _unchainedOutbox.Clear();
        return saved;
    }
}

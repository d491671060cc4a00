/*
 * Describes to EF Core migrations the whole relational model behind EdgeDbContext: each entity
 * type is named by its full CLR type name as a string, then given its columns, primary key,
 * indexes and table name inside one lambda. After all entities are defined, a second pass reopens
 * LocalGameExchangeItem, LocalOrderItem, LocalGameExchange and LocalOrder to add the model's only
 * two relationships, each cascading from a parent to its Items collection. A later Entity call for
 * the same name extends the builder from the earlier call rather than replacing it. Migrations
 * compare this model with the one EdgeDbContext builds to work out what the next migration must
 * change, so editing it by hand changes what later migrations produce. Only INTEGER and TEXT
 * column types appear: long, int and bool properties use INTEGER, while string, decimal and
 * DateTimeOffset properties use TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RalteTor.Edge.Data;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    [DbContext(typeof(EdgeDbContext))]
    internal partial class EdgeDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// An empty public parameterless constructor, so the migrations infrastructure can create
        /// the snapshot by reflection and then call BuildModel on it.
        /// </summary>
        public EdgeDbContextModelSnapshot()
        {
        }

        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stores the product version string as a model-level annotation; it creates no table
            // or column and does not affect the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            // AgentCommands rows hold a store-generated long Id, the required AgentId, Kind and
            // PayloadJson strings, a required CreatedAt and a nullable DeliveredAt. The model
            // declares no relationship between this table and AgentDevices.
            modelBuilder.Entity("RalteTor.Edge.Data.AgentCommand", b =>
                {
                    // ValueGeneratedOnAdd lets the database assign the key: while Id still holds
                    // 0, EF leaves it out of the INSERT and reads the assigned value back
                    // afterwards. A non-zero Id set before saving is sent as it is.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // IsRequired turns AgentId into a NOT NULL column, so saving a command whose
                    // AgentId is null fails in the database rather than storing a row with no
                    // agent.
                    b.Property<string>("AgentId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // CreatedAt is a non-nullable DateTimeOffset held as TEXT, so every row
                    // carries a value, even if that is only the default DateTimeOffset when the
                    // writer never set it.
                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // DeliveredAt is nullable, so a command row may exist with no delivery time at
                    // all; the lookup index below uses this column as its second key.
                    b.Property<DateTimeOffset?>("DeliveredAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The whole payload sits in one TEXT column; the model places no JSON check on
                    // it, so any string, including malformed JSON, is accepted on save.
                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Composite non-unique index ordered by AgentId, then DeliveredAt. It suits
                    // lookups such as AgentId = 'a1' AND DeliveredAt IS NULL, because both filters
                    // match its leading columns; a filter on DeliveredAt alone cannot seek, since
                    // DeliveredAt is not the leading column.
                    b.HasIndex("AgentId", "DeliveredAt");

                    // The table name is set explicitly, so it stays AgentCommands even though it
                    // differs from the CLR type name.
                    b.ToTable("AgentCommands");
                });

            // AgentDevices is keyed by the AgentId string itself, with no generated value, so the
            // database holds at most one row per agent id; inserting a second row with the same
            // AgentId violates the primary key.
            modelBuilder.Entity("RalteTor.Edge.Data.AgentDevice", b =>
                {
                    // As the primary key, AgentId must be set by the caller before saving; unlike
                    // the long Id keys elsewhere, nothing generates it.
                    b.Property<string>("AgentId")
                        .HasColumnType("TEXT");

                    // HmacSecret is NOT NULL, so a device row cannot be saved without some value
                    // in it.
                    b.Property<string>("HmacSecret")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // LastSeen is nullable here, so a device may be stored before any time has
                    // been recorded; PairedAt is not nullable.
                    b.Property<DateTimeOffset?>("LastSeen")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("PairedAt")
                        .HasColumnType("TEXT");

                    // State is a required string rather than an int, so its allowed values are not
                    // fixed by the model; any non-null text is accepted.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // StationId is a plain long with no foreign key, so the database does not
                    // check that it refers to any existing row.
                    b.Property<long>("StationId")
                        .HasColumnType("INTEGER");

                    b.HasKey("AgentId");

                    // Non-unique, so several agents may share one StationId; the index lets a
                    // lookup by station seek instead of scanning every device.
                    b.HasIndex("StationId");

                    b.ToTable("AgentDevices");
                });

            // AgentHeartbeats is also keyed by AgentId with no generated value, which limits it to
            // one row per agent: a second heartbeat for the same agent must update the existing
            // row, because inserting a new one violates the key.
            modelBuilder.Entity("RalteTor.Edge.Data.AgentHeartbeat", b =>
                {
                    b.Property<string>("AgentId")
                        .HasColumnType("TEXT");

                    // Here LastSeen is a non-nullable DateTimeOffset, unlike the nullable
                    // AgentDevice.LastSeen, so every heartbeat row carries a time.
                    b.Property<DateTimeOffset>("LastSeen")
                        .HasColumnType("TEXT");

                    // State is required text, like the State column on AgentDevices; the two
                    // tables store it independently and nothing in the model keeps them equal.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("StationId")
                        .HasColumnType("INTEGER");

                    b.HasKey("AgentId");

                    b.ToTable("AgentHeartbeats");
                });

            // CatalogMutations rows each hold one queued change to a catalog entity: the target is
            // named by EntityType, EntityPublicId and LocalEntityId, the change is carried in
            // PayloadJson with its PayloadHash, and retries are tracked through AttemptCount,
            // LastAttemptAt, NextAttemptAt and the last-error columns.
            modelBuilder.Entity("RalteTor.Edge.Data.CatalogMutation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AttemptCount is a non-nullable int, so a new row starts at the CLR default
                    // of 0 unless the writer sets it; the model places no upper bound on it.
                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    // BaseRevision and RemoteRevision are nullable ints, so a mutation can be
                    // stored before any revision is known, while LocalEntityId must always have a
                    // value.
                    b.Property<int?>("BaseRevision")
                        .HasColumnType("INTEGER");

                    // CompletedAt and LastAttemptAt are nullable, whereas NextAttemptAt is
                    // required, so every row carries a next-attempt time even when no attempt has
                    // been made yet.
                    b.Property<DateTimeOffset?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // EntityPublicId and EntityType are both required and form the leading pair of
                    // the per-entity index below, so each row is always reachable by entity.
                    b.Property<string>("EntityPublicId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // IdempotencyKey is NOT NULL but has no unique index in this table, so the
                    // database itself does not reject two mutations that carry the same key.
                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("LastAttemptAt")
                        .HasColumnType("TEXT");

                    // LastErrorCode and LastErrorMessage are both nullable and independent, so a
                    // row may hold a code without a message or the reverse.
                    b.Property<string>("LastErrorCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<long>("LocalEntityId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("NextAttemptAt")
                        .HasColumnType("TEXT");

                    // OperationId is required text with no index, so a search by OperationId reads
                    // through the table rather than seeking.
                    b.Property<string>("OperationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OperationType and State are stored as plain ints; the model records no range
                    // for either, so any int value is accepted.
                    b.Property<int>("OperationType")
                        .HasColumnType("INTEGER");

                    // PayloadHash is required separately from PayloadJson; the model does not
                    // compute it, so the database never checks it against the payload text.
                    b.Property<string>("PayloadHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // RemoteEntityId is a nullable long, so a mutation can exist before any remote
                    // id has been assigned.
                    b.Property<long?>("RemoteEntityId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("RemoteRevision")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves lookups for rows in one State whose NextAttemptAt falls in a range:
                    // equality on the leading State column, then a range scan on NextAttemptAt.
                    // For example, State = s AND NextAttemptAt <= now reads one contiguous slice,
                    // already ordered by time.
                    b.HasIndex("State", "NextAttemptAt");

                    // Groups the mutations of one entity by EntityType and EntityPublicId, then
                    // orders them by Id inside the group. Reading one entity's rows in Id order
                    // therefore needs no sort: rows (T, p1, 7) and (T, p1, 9) come back 7, then 9.
                    b.HasIndex("EntityType", "EntityPublicId", "Id");

                    b.ToTable("CatalogMutations");
                });

            // CatalogSyncConflicts rows each record one detected conflict: local, remote and
            // optional base snapshots as JSON text, the revisions on each side, the conflicting
            // fields and related operation ids as JSON, and a State with a nullable ResolutionType
            // and ResolvedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.CatalogSyncConflict", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // BaseSnapshotJson is the only snapshot column left nullable;
                    // LocalSnapshotJson and RemoteSnapshotJson are both NOT NULL, so a conflict
                    // cannot be saved without those two.
                    b.Property<string>("BaseSnapshotJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ConflictingFieldsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DetectedAt is required and DetectedSource is required text, so every
                    // conflict row carries both a time and a source value.
                    b.Property<DateTimeOffset>("DetectedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DetectedSource")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityPublicId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("LocalEntityId")
                        .HasColumnType("INTEGER");

                    // LocalRevision and RemoteRevision are both non-nullable ints here, unlike the
                    // nullable revision columns on CatalogMutations.
                    b.Property<int>("LocalRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // RelatedOperationIdsJson is required, so a conflict with no related
                    // operations still has to store a non-null string in this column.
                    b.Property<string>("RelatedOperationIdsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("RemoteRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RemoteSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ResolutionType and ResolvedAt are both nullable and set independently; the
                    // model does not require them to be filled together.
                    b.Property<string>("ResolutionType")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Non-unique index led by EntityType and EntityPublicId, then State. It finds
                    // one entity's conflicts, narrowed by state, with a single seek. Because it is
                    // not unique, one entity may hold several conflicts, even several in the same
                    // State.
                    b.HasIndex("EntityType", "EntityPublicId", "State");

                    b.ToTable("CatalogSyncConflicts");
                });

            // CustomerInboxItems rows are keyed by a store-generated Id and carry a
            // CloudRequestId, a required Kind, Status and PayloadJson, optional session and table
            // references held as text, and a nullable Resolution with ResolvedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.CustomerInboxItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CloudRequestId is a non-nullable long and forms half of the unique pair
                    // below, so every row must carry one.
                    b.Property<long>("CloudRequestId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CustomerName, SessionUuid, TableName and TablePublicId are all nullable
                    // text, so an item can be stored without any session or table attached.
                    b.Property<string>("CustomerName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Resolution and ResolvedAt are nullable and unrelated in the model, so either
                    // can be set without the other.
                    b.Property<string>("Resolution")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionUuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TableName")
                        .HasColumnType("TEXT");

                    b.Property<string>("TablePublicId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique index on the nullable SessionUuid, which lets a lookup collect
                    // all items for one session by seeking.
                    b.HasIndex("SessionUuid");

                    // Index on Status alone, for finding items by status without a scan; it is not
                    // unique, so any number of rows may share a status.
                    b.HasIndex("Status");

                    // Unique pair: a given (Kind, CloudRequestId) can be stored only once. With
                    // Kind K and CloudRequestId 42 already present, inserting (K, 42) again fails
                    // with a constraint error, while (L, 42) is a separate, allowed row. A writer
                    // that may receive the same request twice must handle that error or check
                    // first.
                    b.HasIndex("Kind", "CloudRequestId")
                        .IsUnique();

                    b.ToTable("CustomerInboxItems");
                });

            // Meta is a string key-value table: Key is the primary key with no generated value, so
            // each key maps to exactly one row, and Value may not be null.
            modelBuilder.Entity("RalteTor.Edge.Data.EdgeMeta", b =>
                {
                    // Key has no IsRequired call, but as the primary key it cannot be null; the
                    // caller supplies every key.
                    b.Property<string>("Key")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    // The table is named Meta rather than after the EdgeMeta type.
                    b.ToTable("Meta");
                });

            // The Inbox table holds a store-generated Id, a required Kind and PayloadJson, and a
            // nullable AppliedAt; apart from the key it has no index.
            modelBuilder.Entity("RalteTor.Edge.Data.InboxMessage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AppliedAt is nullable, so a row can be stored before any applied time is
                    // recorded.
                    b.Property<DateTimeOffset?>("AppliedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Inbox");
                });

            // ActivityLogs rows hold a required Action, Description and CreatedAt, plus optional
            // amount, credential, entity, user and Via fields; apart from the key, they are
            // indexed by Action and by CreatedAt, descending.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalActivityLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A decimal kept in a TEXT column preserves its decimal digits rather than
                    // turning into a binary floating value; being nullable, it allows rows with no
                    // amount.
                    b.Property<decimal?>("Amount")
                        .HasColumnType("TEXT");

                    // Unlike most CreatedAt columns in this model, this one is a string rather
                    // than a DateTimeOffset, so no date conversion happens and whatever text the
                    // writer supplies is stored.
                    b.Property<string>("CreatedAt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // CredentialId and EntityId are nullable longs with no foreign keys, so the
                    // database checks neither against any other table.
                    b.Property<long?>("CredentialId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("EntityId")
                        .HasColumnType("INTEGER");

                    // EntityType, LocalUuid, UserName and Via are nullable text; LocalUuid has no
                    // unique index here, unlike the LocalUuid columns on most of the other Local
                    // tables.
                    b.Property<string>("EntityType")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .HasColumnType("TEXT");

                    b.Property<string>("UserName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Via")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique index on Action, so all rows with one Action can be found by a
                    // seek.
                    b.HasIndex("Action");

                    // The descending index compares the stored CreatedAt strings as text.
                    // Newest-first reads therefore match time order only when every writer uses
                    // one fixed-width, sortable format in one offset: "2024-05-01T09:00" sorts
                    // after "2024-04-30T23:00", but text in mixed formats would not sort by time.
                    b.HasIndex("CreatedAt")
                        .IsDescending();

                    b.ToTable("ActivityLogs");
                });

            // BalanceMovements rows each hold one balance change for a customer: Delta,
            // BalanceBefore and BalanceAfter, all stored as TEXT decimals, along with optional
            // links to orders, payments and sessions.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalBalanceMovement", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AuthBy, OrderId, PaymentId and SessionId are nullable longs with no foreign
                    // keys, so a movement need not point to any of them and the ids are not
                    // checked.
                    b.Property<long?>("AuthBy")
                        .HasColumnType("INTEGER");

                    // BalanceBefore, Delta and BalanceAfter are independent columns; the database
                    // does not enforce Before + Delta = After. A row with 100, -30 and 70 is
                    // stored just as readily as one with 100, -30 and 60.
                    b.Property<decimal>("BalanceAfter")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("BalanceBefore")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CustomerId is a required long but has no index in this table, so finding one
                    // customer's movements reads through the table.
                    b.Property<long>("CustomerId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Delta")
                        .HasColumnType("TEXT");

                    // IdempotencyKey is nullable and not indexed here, so repeated keys are not
                    // rejected by the database in this table.
                    b.Property<string>("IdempotencyKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.Property<long?>("OrderId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("PaymentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PaymentMethod")
                        .HasColumnType("TEXT");

                    // Reason is required text, so every movement needs a non-null reason string to
                    // be saved.
                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    // SyncStatus is a non-nullable int with no declared range, starting at 0
                    // unless the writer sets it.
                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // LocalUuid is NOT NULL and unique, giving each movement a second identity
                    // apart from the store-assigned Id; inserting another row with a LocalUuid
                    // already in use fails.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("BalanceMovements");
                });

            // CashMovements rows hold a required Amount and Type, with an optional ShiftId,
            // CredentialId, PaymentMethod and Note, plus a unique LocalUuid and a SyncStatus.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalCashMovement", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Amount is a non-nullable decimal held as TEXT; the model sets no sign or
                    // range, so negative and zero amounts are stored as given.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CredentialId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentMethod")
                        .HasColumnType("TEXT");

                    // ShiftId is nullable and has no foreign key to Shifts, so a movement can
                    // exist outside any shift and its shift id is never checked.
                    b.Property<long?>("ShiftId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    // Type is required free text, so the model does not limit which type values
                    // are stored.
                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid, so saving the same movement twice under one LocalUuid
                    // fails rather than doubling the amount.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("CashMovements");
                });

            // ConsoleCommands rows each hold one command for a console device. A row is identified
            // three ways (the store Id, a unique PublicId and a unique IdempotencyKey), scheduled
            // through DueAt and ExpiresAt, retried through Attempts and MaxAttempts, and stamped
            // with an AutomationEpoch value alongside its ConsoleDeviceId.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalConsoleCommand", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Attempts and MaxAttempts are separate ints with no constraint between them,
                    // so keeping Attempts at or below MaxAttempts is left to the writer; a row
                    // with Attempts 4 and MaxAttempts 3 is still accepted.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    // AutomationEpoch is a required long; a column with the same name exists on
                    // Consoles, but the model declares no link between the two.
                    b.Property<long>("AutomationEpoch")
                        .HasColumnType("INTEGER");

                    // CloudCommandId and SessionId are nullable longs, so a command can be stored
                    // with neither a cloud id nor a session.
                    b.Property<long?>("CloudCommandId")
                        .HasColumnType("INTEGER");

                    // CompletedAt and StartedAt are nullable, whereas CreatedAt, DueAt and
                    // ExpiresAt are required, so every command carries its schedule from the
                    // moment it is saved.
                    b.Property<DateTimeOffset?>("CompletedAt")
                        .HasColumnType("TEXT");

                    // ConsoleDeviceId is a plain long without a foreign key to Consoles, so
                    // deleting a console row does not remove or block its commands.
                    b.Property<long>("ConsoleDeviceId")
                        .HasColumnType("INTEGER");

                    // CorrelationId is required text but has no index, so a lookup by correlation
                    // id reads through the table.
                    b.Property<string>("CorrelationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("DueAt")
                        .HasColumnType("TEXT");

                    // DurationMs and ExpectedState are nullable ints, so a command can leave both
                    // unset.
                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ExpectedState")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Kind, Source and State are all plain ints with no declared range; State also
                    // drives the filtered unique index below, so its numeric values matter to the
                    // schema.
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxAttempts")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PublicId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ResultCode and ResultMessage are nullable, so a command can be saved before
                    // any result exists.
                    b.Property<string>("ResultCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResultMessage")
                        .HasColumnType("TEXT");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Source")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Filtered unique index: among rows whose State is 1 or 8, each
                    // ConsoleDeviceId may appear only once, while rows in any other State fall
                    // outside the index and are unlimited. Example: device 5 may hold many rows in
                    // other states and one row in State 1; adding a State 8 row for device 5 then
                    // fails, as does moving another device 5 row into State 1 or 8. The filter is
                    // raw SQL naming the "State" column, so renaming that column requires editing
                    // the filter as well.
                    b.HasIndex("ConsoleDeviceId")
                        .IsUnique()
                        .HasFilter("\"State\" IN (1, 8)");

                    // IdempotencyKey is unique and NOT NULL, so saving a second command with the
                    // same key fails instead of queuing it twice.
                    b.HasIndex("IdempotencyKey")
                        .IsUnique();

                    // PublicId is unique and NOT NULL, giving each command a text identity that is
                    // independent of the store-assigned Id.
                    b.HasIndex("PublicId")
                        .IsUnique();

                    // Ordered by State, then DueAt, so selecting commands in one state whose DueAt
                    // is at or before a given time reads a single slice already in due order.
                    b.HasIndex("State", "DueAt");

                    b.ToTable("ConsoleCommands");
                });

            // Consoles rows hold one console each, unique by HostId and by LocalUuid, together
            // with addressing and last-seen data, power and running-app details, an optional
            // TableId, automation settings and wake settings.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalConsoleDevice", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // bool columns are stored as INTEGER values, so AutomationEnabled, like the
                    // other flags, is held as a number in the table.
                    b.Property<bool>("AutomationEnabled")
                        .HasColumnType("INTEGER");

                    // AutomationEpoch is a required long, matching the column of the same name on
                    // ConsoleCommands; nothing in the schema keeps the two in step.
                    b.Property<long>("AutomationEpoch")
                        .HasColumnType("INTEGER");

                    // Family and PowerState are plain ints with no declared range, so any int is
                    // accepted.
                    b.Property<int>("Family")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("FirstSeenAt")
                        .HasColumnType("TEXT");

                    // HostId is NOT NULL and unique, so it serves as the natural identity of a
                    // console besides Id.
                    b.Property<string>("HostId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // HostName, HostType, SystemVersion and the running-app columns are nullable,
                    // so a console row can be saved with only its required identity and address
                    // fields.
                    b.Property<string>("HostName")
                        .HasColumnType("TEXT");

                    b.Property<string>("HostType")
                        .HasColumnType("TEXT");

                    // LastAddress is required, so a console cannot be stored without some address
                    // text.
                    b.Property<string>("LastAddress")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // FirstSeenAt and LastSeenAt are both required DateTimeOffsets; only
                    // LastSeenAt is indexed.
                    b.Property<DateTimeOffset>("LastSeenAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("PowerState")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RunningAppName")
                        .HasColumnType("TEXT");

                    b.Property<string>("RunningAppTitleId")
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SystemVersion")
                        .HasColumnType("TEXT");

                    // TableId is a nullable long with no foreign key, so a console may be
                    // unassigned and the id is not checked against Tables.
                    b.Property<long?>("TableId")
                        .HasColumnType("INTEGER");

                    // WakeCredentialProtected and WakeCredentialUpdatedAt are both nullable and
                    // set independently, so a console can have no wake credential at all, and the
                    // model does not require the two to be set together.
                    b.Property<string>("WakeCredentialProtected")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("WakeCredentialUpdatedAt")
                        .HasColumnType("TEXT");

                    // WakeOnSessionStart is a non-nullable bool, stored as an INTEGER and
                    // defaulting to false in the CLR.
                    b.Property<bool>("WakeOnSessionStart")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique HostId means a host cannot be recorded twice: a console that is found
                    // again must update its existing row, since a fresh insert with the same
                    // HostId fails.
                    b.HasIndex("HostId")
                        .IsUnique();

                    // Non-unique index on LastSeenAt, so listing consoles by recency or picking
                    // those unseen since a given time can use the index order.
                    b.HasIndex("LastSeenAt");

                    // LocalUuid is also unique, so each console carries two unique text
                    // identities, HostId and LocalUuid, besides the numeric key.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Consoles");
                });

            // CouponUsages rows record one use of a coupon: a required CouponId, optional
            // customer, order and session ids, the basket total and discount amount, and a unique
            // LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalCouponUsage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // BasketTotal and DiscountAmount are independent non-nullable decimals; the
                    // model does not tie the discount to the total or to the coupon's rules.
                    b.Property<decimal>("BasketTotal")
                        .HasColumnType("TEXT");

                    b.Property<string>("CouponCode")
                        .HasColumnType("TEXT");

                    // CouponId is a plain long with no foreign key to Coupons, so usages remain
                    // valid rows even if that coupon row is gone.
                    b.Property<long>("CouponId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CustomerId is nullable, so a usage can be recorded without a customer.
                    b.Property<long?>("CustomerId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("DiscountAmount")
                        .HasColumnType("TEXT");

                    // CouponCode, DiscountType and IdempotencyKey are nullable text copies held on
                    // the usage row; the key is not unique in this table.
                    b.Property<string>("DiscountType")
                        .HasColumnType("TEXT");

                    b.Property<string>("IdempotencyKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("OrderId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // Non-unique composite index, so the same customer may use the same coupon in
                    // several rows; counting the rows for CouponId c and CustomerId k is a single
                    // seek on both columns.
                    b.HasIndex("CouponId", "CustomerId");

                    b.ToTable("CouponUsages");
                });

            // Rentals rows hold one rental of a device: a DeviceId, the rent time and an optional
            // due time, a nullable return time and return condition, Amount and ExtraFee, payment
            // fields, a Status and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalDeviceRental", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Amount and ExtraFee are separate required decimals; the model keeps no
                    // total, so any combined charge has to be worked out from both.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // CloudId is nullable, so a rental can exist locally before any cloud id is
                    // known.
                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CustomerName")
                        .HasColumnType("TEXT");

                    // DeviceId is a required long with no foreign key and no index, so lookups by
                    // device read through the table and the id is not checked against Devices.
                    b.Property<long>("DeviceId")
                        .HasColumnType("INTEGER");

                    // DueAt and ReturnedAt are nullable, while RentedAt is required, so only the
                    // start of a rental must be known when it is saved.
                    b.Property<DateTimeOffset?>("DueAt")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ExtraFee")
                        .HasColumnType("TEXT");

                    // IsPaid is a non-nullable bool that defaults to false in the CLR;
                    // PaymentMethod is nullable and independent of it.
                    b.Property<bool>("IsPaid")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentMethod")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("RentedAt")
                        .HasColumnType("TEXT");

                    // RenterIdNumber and RenterPhone are nullable text with no index, so they
                    // cannot be searched by seek.
                    b.Property<string>("RenterIdNumber")
                        .HasColumnType("TEXT");

                    b.Property<string>("RenterPhone")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReturnCondition")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ReturnedAt")
                        .HasColumnType("TEXT");

                    // Status is required free text, with no index in this table.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid, so saving one rental twice under the same LocalUuid fails.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Rentals");
                });

            // DeviceServices rows hold a service job with three unique text identities besides Id
            // (LocalUuid, ServiceNo and TrackingToken), together with customer and device details,
            // status, estimated and final costs, a payment flag and nullable ready, delivered and
            // deleted times.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalDeviceService", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CustomerName is required while CustomerPhone is optional, so a job can be
                    // saved with a name alone.
                    b.Property<string>("CustomerName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerPhone")
                        .HasColumnType("TEXT");

                    // DeletedAt is nullable, and none of the unique indexes filter on it, so a row
                    // with DeletedAt set still holds its ServiceNo, TrackingToken and LocalUuid.
                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("DeliveredAt")
                        .HasColumnType("TEXT");

                    // DeviceName is required; DeviceType and SerialNumber are optional text.
                    b.Property<string>("DeviceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DeviceType")
                        .HasColumnType("TEXT");

                    // EstimatedCost and FinalCost are nullable decimals, so a job can have
                    // neither, either or both; the model does not relate them.
                    b.Property<decimal?>("EstimatedCost")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("FinalCost")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsPaid")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("Problem")
                        .HasColumnType("TEXT");

                    // ReadyAt and DeliveredAt are nullable while ReceivedAt is required, so a job
                    // is saved with its receive time, and the later times may stay empty.
                    b.Property<DateTimeOffset?>("ReadyAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("ReceivedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SerialNumber")
                        .HasColumnType("TEXT");

                    // ServiceNo is required and unique, so every job needs a number not used by
                    // any other row.
                    b.Property<string>("ServiceNo")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("StaffName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    // TrackingToken is required and unique, like ServiceNo, but it is a separate
                    // column with its own index.
                    b.Property<string>("TrackingToken")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // The unique index on ServiceNo has no filter, so a number stays taken even by
                    // a row whose DeletedAt is set; reusing it for a new job fails.
                    b.HasIndex("ServiceNo")
                        .IsUnique();

                    // Non-unique index on Status for listing jobs in one status.
                    b.HasIndex("Status");

                    // Unique TrackingToken, so a lookup by token returns at most one job.
                    b.HasIndex("TrackingToken")
                        .IsUnique();

                    b.ToTable("DeviceServices");
                });

            // DeviceServiceEvents rows hold status entries for a service job. DeviceServiceId is a
            // plain long with no foreign key or cascade, so deleting a DeviceServices row leaves
            // its events in place.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalDeviceServiceEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long>("DeviceServiceId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.Property<string>("StaffName")
                        .HasColumnType("TEXT");

                    // Status is required here, while Note and StaffName are optional.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique index on DeviceServiceId, so the events of one job can be
                    // gathered by seeking rather than scanning.
                    b.HasIndex("DeviceServiceId");

                    b.ToTable("DeviceServiceEvents");
                });

            // Expenses rows each hold one expense with a required Title, Category and Amount, an
            // ExpenseDate, a PaidFromDrawer flag, an optional CloudId and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalExpense", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Amount is a required decimal with no sign rule, so the database stores any
                    // value the writer gives.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // ExpenseDate is separate from CreatedAt, and both are required, so each row
                    // carries a date of its own as well as its creation time.
                    b.Property<DateTimeOffset>("ExpenseDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PaidFromDrawer is a non-nullable bool stored as INTEGER, false unless set.
                    b.Property<bool>("PaidFromDrawer")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid, so the same expense cannot be stored twice under one
                    // LocalUuid.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Expenses");
                });

            // GameExchanges rows are exchange headers with GivenTotal, TakenTotal and NetAmount, a
            // unique ExchangeNo and LocalUuid, and an Items collection whose relationship is
            // configured at the end of BuildModel.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchange", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerName")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerPhone")
                        .HasColumnType("TEXT");

                    // DeletedAt is nullable and not part of any index filter, so a row with
                    // DeletedAt set still keeps its ExchangeNo and LocalUuid.
                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    // ExchangeNo is required and unique, so each exchange needs a number not used
                    // by any other row.
                    b.Property<string>("ExchangeNo")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // GivenTotal, TakenTotal and NetAmount are stored, not computed; with
                    // GivenTotal 50 and TakenTotal 80, the database keeps whatever NetAmount the
                    // writer supplies, and nothing recomputes it from the item rows.
                    b.Property<decimal>("GivenTotal")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("NetAmount")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentMethod")
                        .HasColumnType("TEXT");

                    // Status is required free text with no index here.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("TakenTotal")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique index on ExchangeNo rejects a second exchange with the same
                    // number.
                    b.HasIndex("ExchangeNo")
                        .IsUnique();

                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("GameExchanges");
                });

            // GameExchangeItems rows are the lines of an exchange; ExchangeId becomes a required
            // foreign key to GameExchanges, with cascade delete, in the relationship block at the
            // end of BuildModel.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchangeItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Direction is required free text; the model does not limit it to particular
                    // values.
                    b.Property<string>("Direction")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ExchangeId is a non-nullable long; through the relationship defined later it
                    // must reference an existing exchange when saved.
                    b.Property<long>("ExchangeId")
                        .HasColumnType("INTEGER");

                    // GameId is nullable and not linked to Games, so a line can describe its item
                    // by Name alone.
                    b.Property<long?>("GameId")
                        .HasColumnType("INTEGER");

                    // LineTotal is stored, not derived: the model does not enforce LineTotal =
                    // Quantity × UnitPrice, so a line with Quantity 2, UnitPrice 15 and LineTotal
                    // 25 is accepted.
                    b.Property<decimal>("LineTotal")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Index on the foreign key column, which lets an exchange's Items load, and
                    // the cascade delete find its lines, by seeking rather than scanning.
                    b.HasIndex("ExchangeId");

                    b.ToTable("GameExchangeItems");
                });

            // GamepadAssets rows each hold one asset with a required AssetCode, Model and Status,
            // an optional assigned table, condition and notes, created and updated times, a
            // nullable LastCountedAt and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalGamepadAsset", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AssetCode is required but has no unique index, so two assets may carry the
                    // same code.
                    b.Property<string>("AssetCode")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // AssignedTableId is nullable with no foreign key, so an asset may be
                    // unassigned and the id is not checked.
                    b.Property<long?>("AssignedTableId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Condition")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // LastCountedAt is nullable, so an asset can exist before it has ever been
                    // counted.
                    b.Property<DateTimeOffset?>("LastCountedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Model")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // UpdatedAt is required alongside CreatedAt; the model does not fill either
                    // automatically.
                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per asset.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("GamepadAssets");
                });

            // GamepadServiceRecords rows each hold a repair record for an asset: a required issue
            // description, repair vendor and status, a cost, a required SentDate and a nullable
            // ReturnDate.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalGamepadServiceRecord", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Cost is a required decimal, so a record without a known cost still stores a
                    // number, with 0 as the CLR default.
                    b.Property<decimal>("Cost")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // GamepadAssetId is a plain long with no relationship and no index, so records
                    // stay when the asset row is deleted, and finding one asset's records reads
                    // through the table.
                    b.Property<long>("GamepadAssetId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("IssueDescription")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("RepairVendor")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ReturnDate is nullable while SentDate is required, so a record can be saved
                    // as soon as the item is sent.
                    b.Property<DateTimeOffset?>("ReturnDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SentDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per service record.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("GamepadServiceRecords");
                });

            // IpLogs rows each hold a required InternalIp, Mac and User, a required Timestamp, an
            // optional SessionId, a SyncStatus and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalIpLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // InternalIp and Mac are plain required text with no format check in the
                    // model.
                    b.Property<string>("InternalIp")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Mac")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SessionId is nullable with no foreign key, so an entry may be logged outside
                    // any session.
                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("Timestamp")
                        .HasColumnType("TEXT");

                    b.Property<string>("User")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per log entry; nothing else here is indexed, so searches by
                    // IP, Mac or time read through the table.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("IpLogs");
                });

            // LoyaltyMovements rows each hold one change to a customer's points: Delta with
            // PointsBefore and PointsAfter, an optional MonetaryValue, optional order, payment and
            // session links, a required Reason and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalLoyaltyMovement", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CustomerId is required but has no index in this table.
                    b.Property<long>("CustomerId")
                        .HasColumnType("INTEGER");

                    // Delta, PointsBefore and PointsAfter are ints, unlike the decimal columns on
                    // BalanceMovements. With PointsBefore 120 and Delta -20 the expected
                    // PointsAfter is 100, but the database does not check the sum.
                    b.Property<int>("Delta")
                        .HasColumnType("INTEGER");

                    // IdempotencyKey is nullable and not unique here, so repeated keys are not
                    // rejected in this table.
                    b.Property<string>("IdempotencyKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // MonetaryValue is a nullable decimal, so a movement may carry no money value
                    // at all.
                    b.Property<decimal?>("MonetaryValue")
                        .HasColumnType("TEXT");

                    b.Property<long?>("OrderId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("PaymentId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PointsAfter")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PointsBefore")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per movement.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("LoyaltyMovements");
                });

            // Orders rows are order headers with a required TableId and Status, a stored Total and
            // discount fields, optional refund fields, and an Items collection that the
            // relationship block at the end ties to OrderItems with cascade delete.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalOrder", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AddedByName and TransferredFromTable are free text copies rather than ids,
                    // so they stay as written even if the referenced names change elsewhere.
                    b.Property<string>("AddedByName")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // DiscountAmount is required while DiscountAuthorizedBy and DiscountReason are
                    // nullable, so a discount can be stored without an approver or a reason.
                    b.Property<decimal>("DiscountAmount")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DiscountAuthorizedBy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DiscountReason")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // RefundReason and RefundedAt are nullable and set independently of each
                    // other.
                    b.Property<string>("RefundReason")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("RefundedAt")
                        .HasColumnType("TEXT");

                    // SessionId is nullable, so an order can exist without a session; TableId, by
                    // contrast, must have a value.
                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    // TableId is a required long with no foreign key, so it is not checked against
                    // Tables.
                    b.Property<long>("TableId")
                        .HasColumnType("INTEGER");

                    // Total is a stored decimal, not computed from the order's items, so changing
                    // items does not change it unless the writer updates it too.
                    b.Property<decimal>("Total")
                        .HasColumnType("TEXT");

                    b.Property<string>("TransferredFromTable")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per order.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Orders");
                });

            // OrderItems rows are the lines of an order; OrderId becomes a required foreign key to
            // Orders, with cascade delete, in the relationship block at the end.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalOrderItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // KitchenReadyAt is nullable while KitchenStatus is required text, so every
                    // line carries a kitchen status from the moment it is saved.
                    b.Property<DateTimeOffset?>("KitchenReadyAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("KitchenStatus")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Name is required on the line itself, so the line keeps its text even when
                    // ProductId is null.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OrderId must reference an existing order through the later relationship;
                    // deleting that order deletes this line as well.
                    b.Property<long>("OrderId")
                        .HasColumnType("INTEGER");

                    // ProductId is nullable with no foreign key, so a line can exist without a
                    // product row.
                    b.Property<long?>("ProductId")
                        .HasColumnType("INTEGER");

                    // Quantity is an int and UnitPrice a decimal; no line total column is kept, so
                    // line amounts must be worked out from these two.
                    b.Property<int>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Index on the foreign key column, so loading an order's Items and the cascade
                    // delete can both seek by OrderId.
                    b.HasIndex("OrderId");

                    b.ToTable("OrderItems");
                });

            // Payments rows each hold one payment: a required Amount, Method and Type, a
            // DiscountAmount, a TakenAt time, optional customer, order, receivable and session
            // ids, a nullable IdempotencyKey and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalPayment", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Amount and DiscountAmount are independent required decimals; the model does
                    // not net one against the other.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    // CustomerId, OrderId, ReceivableId and SessionId are all nullable longs with
                    // no foreign keys, so a payment can stand alone.
                    b.Property<long?>("CustomerId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("DiscountAmount")
                        .HasColumnType("TEXT");

                    // IdempotencyKey is nullable but carries the unique index below, so any
                    // non-null key value may be used by only one payment.
                    b.Property<string>("IdempotencyKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Method and Type are required free text; the model records no allowed values
                    // for either.
                    b.Property<string>("Method")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.Property<long?>("OrderId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ReceivableId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    // TakenAt is required and separate from any creation time; no index covers it.
                    b.Property<DateTimeOffset>("TakenAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique index on IdempotencyKey: once a payment with key K is stored, a
                    // second save with key K fails instead of recording the money twice.
                    b.HasIndex("IdempotencyKey")
                        .IsUnique();

                    // Unique LocalUuid, a second identity besides Id.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // Non-unique index on ReceivableId, so all payments against one receivable can
                    // be found by a seek.
                    b.HasIndex("ReceivableId");

                    b.ToTable("Payments");
                });

            // PromotionRedemptions rows each record one use of a promotion, with a required
            // PromotionId, an optional customer and session, the basket total and discount, an
            // optional CloudId and IdempotencyKey, and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalPromotionRedemption", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // BasketTotal and DiscountAmount are stored as given; the model does not check
                    // the discount against the basket or the promotion.
                    b.Property<decimal>("BasketTotal")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CustomerId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("DiscountAmount")
                        .HasColumnType("TEXT");

                    // IdempotencyKey is nullable and not unique in this table.
                    b.Property<string>("IdempotencyKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PromotionId is a required long with no foreign key to Promotions.
                    b.Property<long>("PromotionId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // Non-unique composite index, so one customer may redeem one promotion in many
                    // rows; counting the rows for PromotionId p and CustomerId k seeks on both
                    // columns.
                    b.HasIndex("PromotionId", "CustomerId");

                    b.ToTable("PromotionRedemptions");
                });

            // PsnAccounts rows each hold one account record with a required AccountName, Games,
            // Password and Status, an optional BackupCode and Notes, optional primary and
            // secondary table ids, and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalPsnAccount", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AccountName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("BackupCode")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // Games is required text; the model does not structure it, so its contents are
                    // whatever string the writer stores.
                    b.Property<string>("Games")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("Password")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PrimaryTableId and SecondaryTableId are nullable longs with no foreign keys
                    // and no rule that they differ.
                    b.Property<long?>("PrimaryTableId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("SecondaryTableId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per account; AccountName itself is not unique.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("PsnAccounts");
                });

            // Receivables rows each record an amount owed by a customer, with a required
            // CustomerId and Amount, optional authorizer, creator, credential and note, and a
            // unique LocalUuid; the table has no SyncStatus column.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalReceivable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Amount is a required decimal; payments reference receivables through
                    // Payments.ReceivableId, not through any column here.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<long?>("AuthorizedBy")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CredentialId")
                        .HasColumnType("INTEGER");

                    // CustomerId is required and indexed below, so one customer's receivables can
                    // be listed by a seek.
                    b.Property<long>("CustomerId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique index, so a customer may hold many receivables.
                    b.HasIndex("CustomerId");

                    // Unique LocalUuid per receivable.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Receivables");
                });

            // Reservations rows each hold one booking: a required CustomerName and Status, a
            // ReservedAt time, DurationMinutes and PartySize, optional customer, session and table
            // ids, a phone and note, and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalReservation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CustomerId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CustomerName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DurationMinutes and PartySize are non-nullable ints with no declared range,
                    // so 0 is stored when the writer leaves them unset.
                    b.Property<int>("DurationMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.Property<int>("PartySize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Phone")
                        .HasColumnType("TEXT");

                    // ReservedAt is required and not indexed, so a lookup by time reads through
                    // the table.
                    b.Property<DateTimeOffset>("ReservedAt")
                        .HasColumnType("TEXT");

                    // SessionId and TableId are nullable, so a reservation can exist before a
                    // table or session is attached.
                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("TableId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per reservation.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Reservations");
                });

            // Reversals rows each record one reversal with a required SessionId and Reason, an
            // optional authorizer, CloudId and OriginShiftId, and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalReversal", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("AuthBy")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OriginShiftId is nullable and has no foreign key to Shifts.
                    b.Property<long?>("OriginShiftId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SessionId is required here, unlike the nullable session ids on most other
                    // tables, so a reversal is always stored against a session id.
                    b.Property<long>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per reversal.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Reversals");
                });

            // Sessions rows each hold one play session: timing (StartedAt, EndedAt and the pause
            // fields), pricing (TariffId and PricingSnapshotJson), money (total, paid, prepaid,
            // discount, free and transferred amounts), customer binding and verification data, and
            // refund fields, with Status indexed on its own.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalSession", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ArrivedAt, EndedAt and AutoPauseEndsAt are nullable; only StartedAt must be
                    // set when the session is saved.
                    b.Property<DateTimeOffset?>("ArrivedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("AutoPauseEndsAt")
                        .HasColumnType("TEXT");

                    // AutoPausedPlannedMinutes and PlannedMinutes are nullable ints, so a session
                    // can run with no planned length.
                    b.Property<int?>("AutoPausedPlannedMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    // CustomerBindVersion is a non-nullable int, starting at 0 unless the writer
                    // sets it; the model does not increment it.
                    b.Property<int>("CustomerBindVersion")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CustomerId")
                        .HasColumnType("INTEGER");

                    // CustomerProof, CustomerVerificationCode and its expiry are nullable and
                    // independent, so any of them can be set without the others.
                    b.Property<string>("CustomerProof")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerVerificationCode")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("CustomerVerificationExpiresAt")
                        .HasColumnType("TEXT");

                    // CustomerVerifiedVisitDaysJson is nullable JSON text with no structure
                    // enforced by the model.
                    b.Property<string>("CustomerVerifiedVisitDaysJson")
                        .HasColumnType("TEXT");

                    // DiscountAmount is required, whereas DiscountAuthorizedBy and DiscountReason
                    // are nullable, as on Orders.
                    b.Property<decimal>("DiscountAmount")
                        .HasColumnType("TEXT");

                    b.Property<long?>("DiscountAuthorizedBy")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DiscountReason")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("EndedAt")
                        .HasColumnType("TEXT");

                    // FreeAmount and IsFree are separate columns; the model does not keep them
                    // consistent, so IsFree false with FreeAmount 20 is storable.
                    b.Property<decimal>("FreeAmount")
                        .HasColumnType("TEXT");

                    b.Property<string>("FreeReason")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsFree")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PaidAmount, PrepaidAmount, TotalAmount and TransferredAmount are independent
                    // required decimals; no column holds a balance, so a balance such as
                    // TotalAmount 100 minus PaidAmount 60, giving 40, has to be worked out from
                    // them.
                    b.Property<decimal>("PaidAmount")
                        .HasColumnType("TEXT");

                    // PausedIntervalsJson is NOT NULL, so a session with no pauses still has to
                    // store a non-null string here; saving null fails.
                    b.Property<string>("PausedIntervalsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("PlannedMinutes")
                        .HasColumnType("INTEGER");

                    // PlayerCount is a non-nullable int with no lower bound in the model.
                    b.Property<int>("PlayerCount")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("PrepaidAmount")
                        .HasColumnType("TEXT");

                    // PricingSnapshotJson is nullable, so a session may carry no stored pricing
                    // snapshot.
                    b.Property<string>("PricingSnapshotJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("RefundReason")
                        .HasColumnType("TEXT");

                    // RefundedAt, RefundedBy and RefundReason are all nullable and set
                    // independently.
                    b.Property<DateTimeOffset?>("RefundedAt")
                        .HasColumnType("TEXT");

                    b.Property<long?>("RefundedBy")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("StartedAt")
                        .HasColumnType("TEXT");

                    // Status is a plain int, indexed below; the model records no range.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    // TableId and TariffId are required longs with no foreign keys, so neither is
                    // checked against Tables or Tariffs.
                    b.Property<long>("TableId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TariffId")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("TotalAmount")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TransferredAmount")
                        .HasColumnType("TEXT");

                    // TransferredFrom is nullable text, kept apart from the numeric
                    // TransferredAmount.
                    b.Property<string>("TransferredFrom")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per session.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // Non-unique index on Status, so listing sessions in one status uses a seek.
                    b.HasIndex("Status");

                    b.ToTable("Sessions");
                });

            // SessionTariffPeriods rows each hold one pricing period of a session. SessionId is a
            // plain long with no foreign key, so periods are not deleted along with their session.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalSessionTariffPeriod", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // BilledMinutes is a stored int, not computed from StartedAt and EndedAt, so
                    // the two can disagree.
                    b.Property<int>("BilledMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // EndedAt is nullable, so a period can be saved while it is still open.
                    b.Property<DateTimeOffset?>("EndedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PlayerCount is kept per period, separately from the session's own
                    // PlayerCount.
                    b.Property<int>("PlayerCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PricingSnapshotJson")
                        .HasColumnType("TEXT");

                    b.Property<long>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TariffId")
                        .HasColumnType("INTEGER");

                    // TariffName is required and stored on the period as a copy, so it stays fixed
                    // even if the tariff's name changes later.
                    b.Property<string>("TariffName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // VariableAmount is a required decimal; the model does not compute it from
                    // minutes or tariff.
                    b.Property<decimal>("VariableAmount")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per period.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // Orders each session's periods by Id, so reading them in Id order needs no
                    // sort: periods 12, 15 and 19 of session 4 come back 12, 15, 19.
                    b.HasIndex("SessionId", "Id");

                    b.ToTable("SessionTariffPeriods");
                });

            // SessionTransfers rows each record a move from one session to another: required
            // FromSessionId and ToSessionId, the amount and duration moved, the source table name,
            // an optional tariff name and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalSessionTransfer", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Amount and DurationMinutes are stored as given; the model does not recompute
                    // them from either session.
                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("DurationMinutes")
                        .HasColumnType("INTEGER");

                    // FromSessionId and ToSessionId are required longs with no foreign keys and no
                    // rule that they differ.
                    b.Property<long>("FromSessionId")
                        .HasColumnType("INTEGER");

                    // FromTableName is required text, a stored copy rather than a table id.
                    b.Property<string>("FromTableName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TariffName")
                        .HasColumnType("TEXT");

                    b.Property<long>("ToSessionId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per transfer.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("SessionTransfers");
                });

            // Shifts rows each hold one shift: a required opening time, opener and OpeningFloat,
            // nullable closing time, closer and ClosingCount, an optional hand-over credential and
            // a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalShift", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ClosedAt, ClosedBy and ClosingCount are nullable and independent, so a shift
                    // can be stored open, and the model does not require the three to be set
                    // together.
                    b.Property<DateTimeOffset?>("ClosedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClosedBy")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("ClosingCount")
                        .HasColumnType("TEXT");

                    // HandedOverToCredentialId is nullable with no foreign key.
                    b.Property<long?>("HandedOverToCredentialId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("OpenedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("OpenedBy")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OpeningFloat is a required decimal, stored as TEXT like the other money
                    // columns.
                    b.Property<decimal>("OpeningFloat")
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per shift.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Shifts");
                });

            // StaffPatterns is keyed by CredentialId with no generated value, so each credential
            // has at most one row; saving a second row for the same credential violates the key.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalStaffPattern", b =>
                {
                    b.Property<long>("CredentialId")
                        .HasColumnType("INTEGER");

                    // PatternHash and PatternSalt are both required, so a row cannot be saved with
                    // one missing.
                    b.Property<string>("PatternHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PatternSalt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // UpdatedAt is required and is the only time column on this table.
                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("CredentialId");

                    b.ToTable("StaffPatterns");
                });

            // StockMovements rows each record one stock change for a product: Delta with
            // StockBefore and StockAfter, a required Type and Reason, an optional UnitCost and a
            // unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalStockMovement", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // Delta, StockBefore and StockAfter are decimals, so fractional quantities are
                    // allowed; StockBefore 10 with Delta -2.5 gives the expected StockAfter 7.5,
                    // but the database does not check the sum.
                    b.Property<decimal>("Delta")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ProductId is required, with no foreign key and no index in this table.
                    b.Property<long>("ProductId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("StockAfter")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("StockBefore")
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // UnitCost is nullable, so a movement can be recorded without a cost.
                    b.Property<decimal?>("UnitCost")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique LocalUuid per movement.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("StockMovements");
                });

            // SupportAttachments rows each hold one file attached to a ticket: a unique
            // AttachmentUuid, file name, format, size and SHA-256 digest, a Position, upload-retry
            // state (Attempts, LastError and NextAttemptAt) and nullable uploaded and skipped
            // times.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalSupportAttachment", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AttachmentUuid is required and unique, the attachment's identity besides Id.
                    b.Property<string>("AttachmentUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Attempts is a non-nullable int starting at 0; NextAttemptAt is nullable, so
                    // a row may carry no scheduled retry.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CredentialId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Format")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("NextAttemptAt")
                        .HasColumnType("TEXT");

                    // Position is a plain int with no uniqueness, so two attachments of one ticket
                    // may share a position.
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    // Sha256 is required text; the model does not check its length or content
                    // against the file.
                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SizeBytes is a long, so sizes beyond the int limit of 2,147,483,647 bytes
                    // fit.
                    b.Property<long>("SizeBytes")
                        .HasColumnType("INTEGER");

                    // SkippedAt and UploadedAt are nullable and independent; the model does not
                    // stop both being set on one row.
                    b.Property<DateTimeOffset?>("SkippedAt")
                        .HasColumnType("TEXT");

                    // TicketLocalUuid links an attachment to a ticket by text rather than by a
                    // foreign key, so deleting a ticket does not remove its attachments.
                    b.Property<string>("TicketLocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("UploadedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AttachmentUuid")
                        .IsUnique();

                    // Non-unique index on TicketLocalUuid, so a ticket may have many attachments,
                    // found by a seek.
                    b.HasIndex("TicketLocalUuid");

                    b.ToTable("SupportAttachments");
                });

            // SupportTickets rows each hold one ticket: a required Subject, Body, Category and
            // Priority, an optional CloudId and CredentialId, rating fields and a unique
            // LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalSupportTicket", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Body")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // CanRate is a bool, while Rating, RatedAt and RatingComment are nullable and
                    // set independently of it.
                    b.Property<bool>("CanRate")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CredentialId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Priority")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("RatedAt")
                        .HasColumnType("TEXT");

                    // Rating is a nullable int with no range in the model, so any int is accepted.
                    b.Property<int?>("Rating")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RatingComment")
                        .HasColumnType("TEXT");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per ticket; attachments refer to this value through
                    // TicketLocalUuid.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("SupportTickets");
                });

            // TerminalStates is keyed by StationId rather than Id, and holds the status, optional
            // session, customer name and last-seen and updated times for a station.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalTerminalState", b =>
                {
                    // StationId is marked ValueGeneratedOnAdd: a row saved with StationId 0 gets a
                    // value assigned by the database, while a row saved with StationId 7 keeps 7.
                    // To match an existing station id, the caller must set it before saving.
                    b.Property<long>("StationId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CustomerName")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("LastSeen")
                        .HasColumnType("TEXT");

                    // SessionId and CustomerName are nullable, so a station row can exist with no
                    // session attached.
                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    // Status is a plain int, indexed below; the model records no range.
                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("StationId");

                    // Non-unique index on Status, so stations in one status can be listed by a
                    // seek.
                    b.HasIndex("Status");

                    b.ToTable("TerminalStates");
                });

            // Tickets rows each hold one ticket: a unique required Barcode, a Minutes value, a
            // required Status and ValidityRule, optional sale, use and expiry times, a SoldPrice,
            // an optional UsedSessionId and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalTicket", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Barcode")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // DaysAfterSale and ExpiresAt are both nullable and stored side by side; the
                    // model does not derive one from the other.
                    b.Property<int?>("DaysAfterSale")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("ExpiresAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Minutes is a required int with no range set in the model.
                    b.Property<int>("Minutes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PromotionNote")
                        .HasColumnType("TEXT");

                    // SoldAt and UsedAt are nullable, so a ticket can exist unsold and unused.
                    b.Property<DateTimeOffset?>("SoldAt")
                        .HasColumnType("TEXT");

                    // SoldPrice is a required decimal, so even an unsold ticket stores a number, 0
                    // by default.
                    b.Property<decimal>("SoldPrice")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("UsedAt")
                        .HasColumnType("TEXT");

                    // UsedSessionId is nullable with no foreign key to Sessions.
                    b.Property<long?>("UsedSessionId")
                        .HasColumnType("INTEGER");

                    // ValidityRule is required free text; the model does not interpret it.
                    b.Property<string>("ValidityRule")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique Barcode, so two tickets can never share a barcode.
                    b.HasIndex("Barcode")
                        .IsUnique();

                    // Unique LocalUuid per ticket, separate from the barcode.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Tickets");
                });

            // Tournaments rows each hold one tournament: a required Name, Game, Format and Status,
            // money fields (EntryFee, HouseCutPercent and PrizePool), optional start and
            // completion times, winner, runner-up and third-place name and id pairs, a
            // CloudRevision and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalTournament", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CloudRevision is a required int that starts at 0 unless set; the model does
                    // not change it.
                    b.Property<int>("CloudRevision")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // EntryFee, HouseCutPercent and PrizePool are independent required decimals;
                    // the model does not derive PrizePool from the other two.
                    b.Property<decimal>("EntryFee")
                        .HasColumnType("TEXT");

                    b.Property<string>("Format")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Game")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("HouseCutPercent")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PrizePool")
                        .HasColumnType("TEXT");

                    // Each placing has a name column and a participant id column, both nullable;
                    // the ids have no foreign key to TournamentParticipants and the names are
                    // stored copies.
                    b.Property<string>("RunnerUpName")
                        .HasColumnType("TEXT");

                    b.Property<long?>("RunnerUpParticipantId")
                        .HasColumnType("INTEGER");

                    // StartedAt and CompletedAt are nullable, while CreatedAt is required.
                    b.Property<DateTimeOffset?>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ThirdName")
                        .HasColumnType("TEXT");

                    b.Property<long?>("ThirdParticipantId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WinnerName")
                        .HasColumnType("TEXT");

                    b.Property<long?>("WinnerParticipantId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per tournament.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("Tournaments");
                });

            // TournamentMatches rows each hold one match of a tournament: a Round, RoundName and
            // MatchIndex, two participant slots with stored names, optional scores, a link to the
            // next match and slot, optional table and session, a winner, a required Status and a
            // unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalTournamentMatch", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // MatchIndex and Round are non-nullable ints with no unique constraint, so two
                    // matches may share a round and index.
                    b.Property<int>("MatchIndex")
                        .HasColumnType("INTEGER");

                    // NextMatchId points to another match by a plain long, with no
                    // self-referencing foreign key; NextMatchSlot is a nullable int and the model
                    // does not limit it to particular slot values.
                    b.Property<long?>("NextMatchId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("NextMatchSlot")
                        .HasColumnType("INTEGER");

                    // Each participant slot has a nullable id and a nullable name, so a slot may
                    // be empty or hold a name with no participant row.
                    b.Property<long?>("Participant1Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Participant1Name")
                        .HasColumnType("TEXT");

                    b.Property<long?>("Participant2Id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Participant2Name")
                        .HasColumnType("TEXT");

                    b.Property<int>("Round")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RoundName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Score1 and Score2 are nullable ints, so a match can be stored before any
                    // score exists.
                    b.Property<int?>("Score1")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Score2")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("StartedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // TableId and SessionId are nullable longs without foreign keys; TableName is
                    // a stored text copy.
                    b.Property<long?>("TableId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TableName")
                        .HasColumnType("TEXT");

                    // TournamentId is required and indexed below, but has no foreign key to
                    // Tournaments, so deleting a tournament leaves its matches in place.
                    b.Property<long>("TournamentId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WinnerName")
                        .HasColumnType("TEXT");

                    // WinnerParticipantId and WinnerName are nullable and independent.
                    b.Property<long?>("WinnerParticipantId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // Non-unique index on TournamentId, so one tournament's matches are found by a
                    // seek.
                    b.HasIndex("TournamentId");

                    b.ToTable("TournamentMatches");
                });

            // TournamentParticipants rows each hold one entrant: a required Name and
            // PaymentMethod, an optional customer and phone, the fee paid, an optional prize
            // amount, a Seed, an Eliminated flag, an optional FinalRank and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalTournamentParticipant", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CustomerId")
                        .HasColumnType("INTEGER");

                    // Eliminated is a bool and FinalRank a nullable int; the model does not
                    // require a rank when Eliminated is true.
                    b.Property<bool>("Eliminated")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("FinalRank")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PaidFee is a required decimal and PaymentMethod required text, so every
                    // entrant row records both.
                    b.Property<decimal>("PaidFee")
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentMethod")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Phone")
                        .HasColumnType("TEXT");

                    // PrizeAmount is nullable, so entrants without a prize store no value.
                    b.Property<decimal?>("PrizeAmount")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("RegisteredAt")
                        .HasColumnType("TEXT");

                    // Seed is a required int with no uniqueness within a tournament.
                    b.Property<int>("Seed")
                        .HasColumnType("INTEGER");

                    // TournamentId is required, with no foreign key; like the matches table,
                    // participants are not deleted along with their tournament.
                    b.Property<long>("TournamentId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    // Non-unique index on TournamentId for listing a tournament's participants.
                    b.HasIndex("TournamentId");

                    b.ToTable("TournamentParticipants");
                });

            // WaitingCustomers rows each hold one waiting-list entry: a required CustomerName and
            // Status, a PartySize, optional phone and notes, optional seated and cancelled times,
            // an optional CloudId and a unique LocalUuid.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalWaitingCustomer", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CancelledAt and SeatedAt are both nullable; the model does not stop both
                    // being set on one row.
                    b.Property<DateTimeOffset?>("CancelledAt")
                        .HasColumnType("TEXT");

                    b.Property<long?>("CloudId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalUuid")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // PartySize is a required int with no lower bound in the model.
                    b.Property<int>("PartySize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Phone")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("SeatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique LocalUuid per entry.
                    b.HasIndex("LocalUuid")
                        .IsUnique();

                    b.ToTable("WaitingCustomers");
                });

            // Outbox rows each hold one event to send: a required EventType, PayloadJson and
            // unique IdempotencyKey, a Seq number, an optional ChainHash, and delivery tracking
            // through Attempts, LastError, SyncedAt, SkippedAt and SkipReason.
            modelBuilder.Entity("RalteTor.Edge.Data.OutboxEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Attempts is a non-nullable int starting at 0, with no upper bound in the
                    // model.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    // ChainHash is nullable text; the model does not compute it or check it
                    // against any other row.
                    b.Property<string>("ChainHash")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // IdempotencyKey is required and unique, so enqueuing the same event key twice
                    // fails instead of creating a second outbox row.
                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Seq is a required long but is neither unique nor indexed, so the database
                    // does not stop two events from sharing a Seq, and ordering by Seq sorts the
                    // whole table.
                    b.Property<long>("Seq")
                        .HasColumnType("INTEGER");

                    // SkipReason and SkippedAt are nullable and independent; the model does not
                    // require a reason when SkippedAt is set.
                    b.Property<string>("SkipReason")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("SkippedAt")
                        .HasColumnType("TEXT");

                    // SyncedAt is nullable, so an event row may have no sync time; it is indexed
                    // below.
                    b.Property<DateTimeOffset?>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("IdempotencyKey")
                        .IsUnique();

                    // Non-unique index on SyncedAt, so reads that filter or order by sync time,
                    // including picking rows where it is still null, can use the index instead of
                    // scanning.
                    b.HasIndex("SyncedAt");

                    b.ToTable("Outbox");
                });

            // Coupons rows each hold one coupon: a required Code, Name and Type, a Value, optional
            // date and time windows, optional minimum amount and maximum discount, usage counters
            // and limits, flags and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotCoupon", b =>
                {
                    // The Id is store-generated only when it is 0 on save, so rows copied in with
                    // their existing ids keep those ids.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ApplicableDays is nullable free text; the model does not parse it.
                    b.Property<string>("ApplicableDays")
                        .HasColumnType("TEXT");

                    // Code is required but has no unique index, so two coupon rows may hold the
                    // same code.
                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // StartsAt and EndsAt are nullable, so a coupon may be open-ended on either
                    // side.
                    b.Property<DateTimeOffset?>("EndsAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("FirstTimeOnly")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // MaxDiscount and MinAmount are nullable decimals; null stores no cap and no
                    // minimum rather than 0.
                    b.Property<decimal?>("MaxDiscount")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("MinAmount")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("StartsAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // UsageCount is required while UsageLimit and UsagePerCustomer are nullable,
                    // so a row can hold a count with no limit; the model does not stop UsageCount
                    // from passing UsageLimit.
                    b.Property<int>("UsageCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("UsageLimit")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("UsagePerCustomer")
                        .HasColumnType("INTEGER");

                    // ValidFromTime and ValidToTime are nullable strings, not time types, so their
                    // format is whatever the writer stores.
                    b.Property<string>("ValidFromTime")
                        .HasColumnType("TEXT");

                    b.Property<string>("ValidToTime")
                        .HasColumnType("TEXT");

                    // Value is a required decimal; how it applies depends on Type, which the model
                    // does not interpret.
                    b.Property<decimal>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Coupons");
                });

            // Customers rows each hold one customer: a required Name, money and points fields
            // (Balance, LoyaltyPoints and BonusMinutes), optional contact and profile fields, a
            // nullable QrTokenHash and PortalCode, a SyncStatus and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotCustomer", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Balance is a required decimal, and LoyaltyPoints and BonusMinutes are ints;
                    // these are the stored values the movement tables' Before and After columns
                    // refer to, but the model does not keep them in step.
                    b.Property<decimal>("Balance")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("BirthDate")
                        .HasColumnType("TEXT");

                    b.Property<int>("BonusMinutes")
                        .HasColumnType("INTEGER");

                    // CreatedAt is nullable here, unlike the required CreatedAt on most tables.
                    b.Property<DateTimeOffset?>("CreatedAt")
                        .HasColumnType("TEXT");

                    // DeletedAt is nullable; the key is the only index, so no uniqueness rule
                    // excludes deleted rows.
                    b.Property<DateTimeOffset?>("DeletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT");

                    // LocalUuid is nullable and not unique on this table, unlike the LocalUuid
                    // columns on the Local tables.
                    b.Property<string>("LocalUuid")
                        .HasColumnType("TEXT");

                    b.Property<int>("LoyaltyPoints")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LoyaltyTierName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    // Phone and Email are nullable and not indexed, so lookups by phone or email
                    // read through the table.
                    b.Property<string>("Phone")
                        .HasColumnType("TEXT");

                    b.Property<string>("PortalCode")
                        .HasColumnType("TEXT");

                    // QrTokenHash and PortalCode are nullable with no unique index, so the
                    // database does not stop two customers from sharing a value.
                    b.Property<string>("QrTokenHash")
                        .HasColumnType("TEXT");

                    b.Property<int>("SyncStatus")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Customers");
                });

            // CustomerCampaigns rows each hold one campaign: a required Name and Type, a
            // DiscountPercent, optional day, time and date windows, a flag for stacking with the
            // visit discount, a Revision, an optional PublicId and LastSyncedJson, and a required
            // SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotCustomerCampaign", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // DaysOfWeekCsv is nullable comma-separated text; the model does not parse or
                    // validate it.
                    b.Property<string>("DaysOfWeekCsv")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DiscountPercent")
                        .HasColumnType("TEXT");

                    // StartTime and EndTime are nullable strings, while StartsOn and EndsOn are
                    // nullable DateTimeOffsets; the four are independent columns.
                    b.Property<string>("EndTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("EndsOn")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // LastSyncedJson is nullable text kept beside the typed columns; the model
                    // does not compare the two.
                    b.Property<string>("LastSyncedJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicId")
                        .HasColumnType("TEXT");

                    // Revision is a required int starting at 0 unless set; the model does not
                    // increment it.
                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("StacksWithVisitDiscount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StartTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("StartsOn")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // PublicId is nullable yet unique; any non-null PublicId may belong to only
                    // one campaign.
                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("CustomerCampaigns");
                });

            // Devices rows each hold one device with a required DeviceNo, Name, Status and Type
            // and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotDevice", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // DeviceNo is required but not unique, so two device rows may share a number.
                    b.Property<string>("DeviceNo")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Devices");
                });

            // Games rows each hold one game with a required Name, optional barcode, image URL and
            // platform, BuyPrice and SellPrice, an IsActive flag and a nullable SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotGame", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Barcode is nullable and not unique here, unlike the unique Barcode on
                    // Tickets.
                    b.Property<string>("Barcode")
                        .HasColumnType("TEXT");

                    // BuyPrice and SellPrice are independent required decimals; the model does not
                    // require SellPrice to exceed BuyPrice.
                    b.Property<decimal>("BuyPrice")
                        .HasColumnType("TEXT");

                    b.Property<string>("ImageUrl")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Platform")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SellPrice")
                        .HasColumnType("TEXT");

                    // SyncedAt is nullable on this table, whereas the other snapshot tables make
                    // it required.
                    b.Property<DateTimeOffset?>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Games");
                });

            // OverrideCredentials rows each hold one credential: a required Name and Role, a
            // required PinHash and PinSalt, an optional approval PIN hash and salt, role name and
            // slug, a CanDiscount flag, optional permission and report-scope JSON, and a required
            // SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotOverrideCredential", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ApprovalPinHash and ApprovalPinSalt are nullable and independent in the
                    // model, so either can be stored without the other.
                    b.Property<string>("ApprovalPinHash")
                        .HasColumnType("TEXT");

                    b.Property<string>("ApprovalPinSalt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("CanDiscount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PermissionsJson and ReportCategoryScopeJson are nullable JSON text with no
                    // structure enforced.
                    b.Property<string>("PermissionsJson")
                        .HasColumnType("TEXT");

                    // PinHash and PinSalt are both required, so a credential cannot be saved
                    // without them.
                    b.Property<string>("PinHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PinSalt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ReportCategoryScopeJson")
                        .HasColumnType("TEXT");

                    // Role is required, while RoleName and RoleSlug are optional; the three are
                    // stored separately.
                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RoleName")
                        .HasColumnType("TEXT");

                    b.Property<string>("RoleSlug")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("OverrideCredentials");
                });

            // Products rows each hold one product: a required Name and Unit, a Price, optional
            // Cost and TaxRate, stock fields (Stock, MinStock and TracksStock), an optional
            // category by id and public id, a prep station, a SortOrder, a Revision, an optional
            // PublicId and LastSyncedJson, and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotProduct", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Barcode")
                        .HasColumnType("TEXT");

                    // CategoryId and CategoryPublicId are both nullable and independent, with no
                    // foreign key to ProductCategories.
                    b.Property<long?>("CategoryId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CategoryPublicId")
                        .HasColumnType("TEXT");

                    // Cost and TaxRate are nullable decimals; a null stores no value rather than
                    // 0.
                    b.Property<decimal?>("Cost")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsIngredient")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastSyncedJson")
                        .HasColumnType("TEXT");

                    // Stock and MinStock are required decimals, so fractional stock is allowed;
                    // the model does not compare them or tie Stock to StockMovements.
                    b.Property<decimal>("MinStock")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PrepStation is nullable free text.
                    b.Property<string>("PrepStation")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicId")
                        .HasColumnType("TEXT");

                    // Revision and SortOrder are required ints that start at 0 unless set.
                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Stock")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("TaxRate")
                        .HasColumnType("TEXT");

                    // TracksStock is a bool stored beside Stock; the model does not stop Stock
                    // from changing when TracksStock is false.
                    b.Property<bool>("TracksStock")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Unit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // PublicId is nullable but unique, so each non-null PublicId names at most one
                    // product.
                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("Products");
                });

            // ProductCategories rows each hold one category with a required Name, an IsActive
            // flag, SortOrder and Revision, an optional PublicId and LastSyncedJson, and a
            // required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotProductCategory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastSyncedJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PublicId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique PublicId among categories, the same rule as on Products.
                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("ProductCategories");
                });

            // Promotions rows each hold one promotion: a required Name and Type, a Value, a
            // Priority, optional category, day, time and date limits, optional minimum basket and
            // maximum discount, usage counters and limits, flags including OfflineAllowed, a
            // Revision, an optional PublicId and LastSyncedJson, and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotPromotion", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ApplicableCategoriesCsv and DaysOfWeekCsv are nullable comma-separated text;
                    // the model does not parse them.
                    b.Property<string>("ApplicableCategoriesCsv")
                        .HasColumnType("TEXT");

                    b.Property<string>("DaysOfWeekCsv")
                        .HasColumnType("TEXT");

                    b.Property<string>("EndTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("EndsAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("FirstTimeOnly")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastSyncedJson")
                        .HasColumnType("TEXT");

                    // MaxDiscount and MinBasket are nullable decimals, so null means no value is
                    // stored rather than 0.
                    b.Property<decimal?>("MaxDiscount")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("MinBasket")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OfflineAllowed is a non-nullable bool, false unless set.
                    b.Property<bool>("OfflineAllowed")
                        .HasColumnType("INTEGER");

                    // Priority is a required int with no uniqueness, so several promotions may
                    // share a priority.
                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PublicId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StartTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("StartsAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // UsageCount is required while UsageLimit and UsagePerCustomer are nullable,
                    // as on Coupons; the model does not stop the count from passing the limit.
                    b.Property<int>("UsageCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("UsageLimit")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("UsagePerCustomer")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique PublicId among promotions.
                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("Promotions");
                });

            // RecipeItems rows each pair a ProductId with a ComponentProductId and a decimal
            // Quantity, plus a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotRecipeItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // ComponentProductId and ProductId are plain longs with no foreign keys and no
                    // index; nothing stops two rows with the same pair, or a product listed as its
                    // own component.
                    b.Property<long>("ComponentProductId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ProductId")
                        .HasColumnType("INTEGER");

                    // Quantity is a decimal, so fractional amounts such as 0.25 of a component are
                    // stored exactly as TEXT.
                    b.Property<decimal>("Quantity")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("RecipeItems");
                });

            // Tables rows each hold one table: a required Name, Icon, Status, Type and Zone,
            // category data (id, stored name and sort), default tariff references by id and public
            // id, IsActive with a store default, optional QR code and type label, a Revision, an
            // optional PublicId and LastSyncedJson, and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CategoryId is nullable, yet CategoryName is required, so a table with no
                    // category id still needs some category name text.
                    b.Property<long?>("CategoryId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CategoryName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("CategorySort")
                        .HasColumnType("INTEGER");

                    // DefaultTariffId, DefaultTariffPublicId and OwnDefaultTariffId are all
                    // nullable and independent, with no foreign keys to Tariffs.
                    b.Property<long?>("DefaultTariffId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DefaultTariffPublicId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Icon")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // IsActive has a store default of true and is treated as generated on add, so
                    // when an entity is inserted with the CLR default false, EF leaves the column
                    // out of the INSERT and the row gets true. Only a true value is sent
                    // explicitly; to store false on insert, the row must be updated after it is
                    // created.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<string>("LastSyncedJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("OwnDefaultTariffId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PublicId")
                        .HasColumnType("TEXT");

                    // QrCode is nullable and has no unique index, so two tables may share a code.
                    b.Property<string>("QrCode")
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeLabel")
                        .HasColumnType("TEXT");

                    b.Property<string>("Zone")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique PublicId among tables.
                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("Tables");
                });

            // TableCategories rows each hold one category with a required Name, SortOrder, an
            // optional DefaultTariffId and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTableCategory", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // DefaultTariffId is nullable with no foreign key to Tariffs.
                    b.Property<long?>("DefaultTariffId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("TableCategories");
                });

            // Tariffs rows each hold one pricing scheme: an hourly rate, increment size and price,
            // minimum charge and minutes, opening fee, rounding step and type, an optional fixed
            // duration, a flag for whether pricing includes players, category ids as JSON, an
            // optional cloud update time, a Revision, an optional PublicId and LastSyncedJson, and
            // a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTariff", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CategoryIdsJson is nullable JSON text, not a relationship, so the category
                    // ids in it are never checked.
                    b.Property<string>("CategoryIdsJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("CloudUpdatedAt")
                        .HasColumnType("TEXT");

                    // DurationMinutes is a nullable int, while MinDurationMinutes and
                    // MinimumMinutes are required; the model keeps all three independent.
                    b.Property<int?>("DurationMinutes")
                        .HasColumnType("INTEGER");

                    // HourlyRate, IncrementPrice, MinCharge and OpeningFee are required decimals
                    // stored as TEXT; the model holds only the values, not how they combine into a
                    // price.
                    b.Property<decimal>("HourlyRate")
                        .HasColumnType("TEXT");

                    // IncrementMinutes and RoundingStep are required ints with no lower bound, so
                    // 0 is stored if the writer leaves them unset.
                    b.Property<int>("IncrementMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("IncrementPrice")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastSyncedJson")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MinCharge")
                        .HasColumnType("TEXT");

                    b.Property<int>("MinDurationMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MinimumMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("OpeningFee")
                        .HasColumnType("TEXT");

                    // PricingIncludesPlayers is a non-nullable bool, false unless set.
                    b.Property<bool>("PricingIncludesPlayers")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PublicId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Revision")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RoundingStep")
                        .HasColumnType("INTEGER");

                    // RoundingType is required free text; the model does not limit its values.
                    b.Property<string>("RoundingType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique PublicId among tariffs.
                    b.HasIndex("PublicId")
                        .IsUnique();

                    b.ToTable("Tariffs");
                });

            // TariffSchedules rows each hold one time window for a tariff: a required StartTime
            // and EndTime as strings, an optional DayOfWeek, a Price and OpeningFee, an optional
            // MinCharge, an IsActive flag and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTariffSchedule", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // DayOfWeek is a nullable int; the model records no range for it.
                    b.Property<int?>("DayOfWeek")
                        .HasColumnType("INTEGER");

                    // StartTime and EndTime are required strings, so their format is whatever the
                    // writer stores, and the model does not require EndTime to come after
                    // StartTime.
                    b.Property<string>("EndTime")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // MinCharge is nullable here, unlike the required MinCharge on Tariffs.
                    b.Property<decimal?>("MinCharge")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("OpeningFee")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<string>("StartTime")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    // TariffId is a required long with no foreign key and no index, so a tariff's
                    // schedules are found by scanning.
                    b.Property<long>("TariffId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("TariffSchedules");
                });

            // VisitDiscountPrograms rows each hold an Id, a HoldLastTier flag, an IsActive flag
            // and a required SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotVisitDiscountProgram", b =>
                {
                    // Unlike most keys here, this Id has no ValueGeneratedOnAdd, so EF sends
                    // whatever value the entity holds: saving two new rows that both leave Id at 0
                    // makes the second insert collide with the first.
                    b.Property<long>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HoldLastTier")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("VisitDiscountPrograms");
                });

            // VisitDiscountTiers rows each map a VisitNumber to a DiscountPercent, with a required
            // SyncedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SnapshotVisitDiscountTier", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("DiscountPercent")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("SyncedAt")
                        .HasColumnType("TEXT");

                    // VisitNumber is a required int and unique below, so the table holds at most
                    // one tier per visit number.
                    b.Property<int>("VisitNumber")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique index on VisitNumber: a second tier for visit 3 fails, and a lookup
                    // by visit number returns at most one row.
                    b.HasIndex("VisitNumber")
                        .IsUnique();

                    b.ToTable("VisitDiscountTiers");
                });

            // SyncLogs rows each record one sync batch: a required BatchId, an int Direction,
            // OkCount and FailCount, a required StartedAt and a nullable FinishedAt.
            modelBuilder.Entity("RalteTor.Edge.Data.SyncLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // BatchId is required but not unique, so several log rows may share a batch
                    // id.
                    b.Property<string>("BatchId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Direction")
                        .HasColumnType("INTEGER");

                    // OkCount and FailCount are independent ints; the model keeps no total, so a
                    // total such as 8 + 2 = 10 has to be worked out from both.
                    b.Property<int>("FailCount")
                        .HasColumnType("INTEGER");

                    // FinishedAt is nullable, so a row can be saved while its batch is still
                    // running.
                    b.Property<DateTimeOffset?>("FinishedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("OkCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("StartedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("SyncLogs");
                });

            // TariffMutations rows each hold one queued change to a tariff, with the same retry
            // and error columns as CatalogMutations, but identifying the target by TariffPublicId,
            // LocalTariffId and an optional RemoteTariffId.
            modelBuilder.Entity("RalteTor.Edge.Data.TariffMutation", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AttemptCount is a required int that starts at 0; NextAttemptAt is required,
                    // so every row has a next-attempt time.
                    b.Property<int>("AttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("BaseRevision")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("CreatedAt")
                        .HasColumnType("TEXT");

                    // IdempotencyKey is NOT NULL but has no index, so the database does not reject
                    // two tariff mutations with the same key.
                    b.Property<string>("IdempotencyKey")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("LastAttemptAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastErrorCode")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastErrorMessage")
                        .HasColumnType("TEXT");

                    // LocalTariffId is a required long, while RemoteTariffId is nullable, so a
                    // mutation can be queued before any remote id exists.
                    b.Property<long>("LocalTariffId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTimeOffset>("NextAttemptAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OperationType and State are plain ints with no declared range.
                    b.Property<int>("OperationType")
                        .HasColumnType("INTEGER");

                    // PayloadHash is stored beside PayloadJson and is not computed or checked by
                    // the model.
                    b.Property<string>("PayloadHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("RemoteRevision")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RemoteTariffId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TariffPublicId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Same pattern as on CatalogMutations: equality on State, then a range on
                    // NextAttemptAt, so rows in one state due by a given time are read in time
                    // order from one slice.
                    b.HasIndex("State", "NextAttemptAt");

                    // Groups one tariff's mutations by TariffPublicId in Id order, so reading a
                    // tariff's queue oldest-Id-first needs no sort: rows (t1, 4) and (t1, 6) come
                    // back 4, then 6.
                    b.HasIndex("TariffPublicId", "Id");

                    b.ToTable("TariffMutations");
                });

            // TariffSyncConflicts rows each record a conflict for one tariff, with the same
            // snapshot, revision, field-list, operation-id and resolution columns as
            // CatalogSyncConflicts, keyed to a TariffPublicId and LocalTariffId.
            modelBuilder.Entity("RalteTor.Edge.Data.TariffSyncConflict", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // BaseSnapshotJson is nullable, while LocalSnapshotJson and RemoteSnapshotJson
                    // are required, as in the catalog conflict table.
                    b.Property<string>("BaseSnapshotJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ConflictingFieldsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("DetectedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DetectedSource")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // LocalRevision and RemoteRevision are required ints, unlike the nullable
                    // revisions on TariffMutations.
                    b.Property<int>("LocalRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // LocalTariffId is a required long with no foreign key to Tariffs.
                    b.Property<long>("LocalTariffId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RelatedOperationIdsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("RemoteRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RemoteSnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ResolutionType and ResolvedAt are nullable and set independently.
                    b.Property<string>("ResolutionType")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TariffPublicId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique index on TariffPublicId, then State, so one tariff's conflicts in
                    // a given state are found by a seek, and several conflicts per tariff and
                    // state are allowed.
                    b.HasIndex("TariffPublicId", "State");

                    b.ToTable("TariffSyncConflicts");
                });

            // Reopens the exchange item entity, now that both ends exist, to declare its only
            // relationship; this Entity call extends the configuration from the earlier block for
            // the same type.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchangeItem", b =>
                {
                    // The item has no navigation back to its exchange (null), while the exchange
                    // exposes Items. ExchangeId is a required foreign key, so every item must
                    // reference an existing exchange, and with cascade delete, removing an
                    // exchange removes its items too.
                    b.HasOne("RalteTor.Edge.Data.LocalGameExchange", null)
                        .WithMany("Items")
                        .HasForeignKey("ExchangeId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Reopens the order item entity to declare its one relationship, mirroring the
            // exchange item setup above.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalOrderItem", b =>
                {
                    // OrderId is a required foreign key with cascade delete and no back-navigation
                    // on the item; deleting an order deletes all of its item rows.
                    b.HasOne("RalteTor.Edge.Data.LocalOrder", null)
                        .WithMany("Items")
                        .HasForeignKey("OrderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Marks Items on the exchange as the navigation half of the relationship declared
            // above, so EF can load and fix up an exchange's lines through that collection.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchange", b =>
                {
                    b.Navigation("Items");
                });

            // Marks Items on the order as the collection side of the order item relationship,
            // matching the exchange setup.
            modelBuilder.Entity("RalteTor.Edge.Data.LocalOrder", b =>
                {
                    b.Navigation("Items");
                });
#pragma warning restore 612, 618
        }
    }
}

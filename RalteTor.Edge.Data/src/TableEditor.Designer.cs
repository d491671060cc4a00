using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RalteTor.Edge.Data;

#nullable disable

namespace RalteTor.Edge.Data.Migrations;

public partial class TableEditor
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder
            .HasAnnotation("ProductVersion", "8.0.10");

        modelBuilder.Entity("RalteTor.Edge.Data.AgentCommand", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("AgentId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("DeliveredAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("AgentId", "DeliveredAt");

                _ = b.ToTable("AgentCommands");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.AgentDevice", b =>
            {
                _ = b.Property<string>("AgentId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("HmacSecret")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("LastSeen")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("PairedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("State")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("StationId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("AgentId");

                _ = b.HasIndex("StationId");

                _ = b.ToTable("AgentDevices");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.AgentHeartbeat", b =>
            {
                _ = b.Property<string>("AgentId")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("LastSeen")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("State")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("StationId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("AgentId");

                _ = b.ToTable("AgentHeartbeats");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.CatalogMutation", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("AttemptCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("BaseRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("CompletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EntityPublicId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EntityType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("LastAttemptAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LastErrorCode")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LastErrorMessage")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("LocalEntityId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("NextAttemptAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("OperationId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("OperationType")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PayloadHash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("RemoteEntityId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("RemoteRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("State")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("State", "NextAttemptAt");

                _ = b.HasIndex("EntityType", "EntityPublicId", "Id");

                _ = b.ToTable("CatalogMutations");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.CatalogSyncConflict", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("BaseSnapshotJson")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ConflictingFieldsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("DetectedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DetectedSource")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EntityPublicId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EntityType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("LocalEntityId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("LocalRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalSnapshotJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RelatedOperationIdsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("RemoteRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("RemoteSnapshotJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ResolutionType")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("ResolvedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("State")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("EntityType", "EntityPublicId", "State");

                _ = b.ToTable("CatalogSyncConflicts");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.EdgeMeta", b =>
            {
                _ = b.Property<string>("Key")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Value")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Key");

                _ = b.ToTable("Meta");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.InboxMessage", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("AppliedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Inbox");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalActivityLog", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Action")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("Amount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedAt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CredentialId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("EntityId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("EntityType")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("UserName")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Via")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("Action");

                _ = b.HasIndex("CreatedAt")
                    .IsDescending();

                _ = b.ToTable("ActivityLogs");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalBalanceMovement", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("AuthBy")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("BalanceAfter")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("BalanceBefore")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Delta")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Note")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("OrderId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("PaymentId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PaymentMethod")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Reason")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("BalanceMovements");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalCashMovement", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Amount")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CredentialId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Note")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PaymentMethod")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("ShiftId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("CashMovements");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalConsoleCommand", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Attempts")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("AutomationEpoch")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudCommandId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("CompletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("ConsoleDeviceId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("CorrelationId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("DueAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int?>("DurationMs")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("ExpectedState")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("ExpiresAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Kind")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("MaxAttempts")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PublicId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ResultCode")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ResultMessage")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Source")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("StartedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("State")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("ConsoleDeviceId")
                    .IsUnique()
                    .HasFilter("\"State\" IN (1, 8)");

                _ = b.HasIndex("IdempotencyKey")
                    .IsUnique();

                _ = b.HasIndex("PublicId")
                    .IsUnique();

                _ = b.HasIndex("State", "DueAt");

                _ = b.ToTable("ConsoleCommands");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalConsoleDevice", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("AutomationEnabled")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("AutomationEpoch")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Family")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("FirstSeenAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("HostId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("HostName")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("HostType")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LastAddress")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("LastSeenAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("PowerState")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("RunningAppName")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RunningAppTitleId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("SystemVersion")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("TableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("WakeCredentialProtected")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("WakeCredentialUpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("WakeOnSessionStart")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("HostId")
                    .IsUnique();

                _ = b.HasIndex("LastSeenAt");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Consoles");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalCouponUsage", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("BasketTotal")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CouponCode")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("CouponId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("DiscountAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DiscountType")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("OrderId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("CouponId", "CustomerId");

                _ = b.ToTable("CouponUsages");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalDeviceRental", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Amount")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("CustomerName")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("DeviceId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("DueAt")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("ExtraFee")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsPaid")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PaymentMethod")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("RentedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RenterIdNumber")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RenterPhone")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ReturnCondition")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("ReturnedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Rentals");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalDeviceService", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CustomerName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CustomerPhone")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("DeletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("DeliveredAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DeviceName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DeviceType")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("EstimatedCost")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("FinalCost")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsPaid")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Problem")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("ReadyAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("ReceivedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("SerialNumber")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ServiceNo")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("StaffName")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("TrackingToken")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("ServiceNo")
                    .IsUnique();

                _ = b.HasIndex("Status");

                _ = b.HasIndex("TrackingToken")
                    .IsUnique();

                _ = b.ToTable("DeviceServices");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalDeviceServiceEvent", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("DeviceServiceId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Note")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("StaffName")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("DeviceServiceId");

                _ = b.ToTable("DeviceServiceEvents");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalExpense", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Amount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Category")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("ExpenseDate")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("PaidFromDrawer")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Title")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Expenses");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchange", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CustomerName")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CustomerPhone")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("DeletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ExchangeNo")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("GivenTotal")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("NetAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PaymentMethod")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("TakenTotal")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("ExchangeNo")
                    .IsUnique();

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("GameExchanges");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchangeItem", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Direction")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("ExchangeId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("GameId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("LineTotal")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Quantity")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("UnitPrice")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("ExchangeId");

                _ = b.ToTable("GameExchangeItems");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalGamepadAsset", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("AssetCode")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("AssignedTableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Condition")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("LastCountedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Model")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("GamepadAssets");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalGamepadServiceRecord", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Cost")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("GamepadAssetId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("IssueDescription")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RepairVendor")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("ReturnDate")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SentDate")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("GamepadServiceRecords");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalIpLog", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("InternalIp")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Mac")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("Timestamp")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("User")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("IpLogs");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalLoyaltyMovement", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Delta")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("IdempotencyKey")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("MonetaryValue")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("OrderId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("PaymentId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("PointsAfter")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("PointsBefore")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Reason")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("LoyaltyMovements");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalOrder", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("DiscountAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("DiscountAuthorizedBy")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("DiscountReason")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RefundReason")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("RefundedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("TableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Total")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("TransferredFromTable")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Orders");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalOrderItem", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("KitchenReadyAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("KitchenStatus")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("OrderId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("ProductId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Quantity")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("UnitPrice")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("OrderId");

                _ = b.ToTable("OrderItems");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalPayment", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Amount")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("DiscountAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Method")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Note")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("OrderId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("ReceivableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("TakenAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("IdempotencyKey")
                    .IsUnique();

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("ReceivableId");

                _ = b.ToTable("Payments");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalPromotionRedemption", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("BasketTotal")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("DiscountAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("PromotionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("PromotionId", "CustomerId");

                _ = b.ToTable("PromotionRedemptions");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalPsnAccount", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("AccountName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("BackupCode")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Games")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Password")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("PrimaryTableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("SecondaryTableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("PsnAccounts");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalReceivable", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Amount")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("AuthorizedBy")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CreatedBy")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CredentialId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Note")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("CustomerId");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Receivables");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalReservation", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("CustomerName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("DurationMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Note")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("PartySize")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Phone")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("ReservedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("TableId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Reservations");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalReversal", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("AuthBy")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("OriginShiftId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Reason")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Reversals");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalSession", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("ArrivedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("AutoPauseEndsAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int?>("AutoPausedPlannedMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("DiscountAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("DiscountAuthorizedBy")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("DiscountReason")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("EndedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("FreeAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("FreeReason")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsFree")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("PaidAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PausedIntervalsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int?>("PlannedMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("PlayerCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("PrepaidAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PricingSnapshotJson")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RefundReason")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("RefundedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("RefundedBy")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("StartedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("TableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("TariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("TotalAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("TransferredAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("TransferredFrom")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("Status");

                _ = b.ToTable("Sessions");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalSessionTariffPeriod", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("BilledMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("EndedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("PlayerCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PricingSnapshotJson")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("StartedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("TariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("TariffName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("VariableAmount")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("SessionId", "Id");

                _ = b.ToTable("SessionTariffPeriods");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalSessionTransfer", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Amount")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("DurationMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("FromSessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("FromTableName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("TariffName")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("ToSessionId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("SessionTransfers");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalShift", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("ClosedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ClosedBy")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("ClosingCount")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("HandedOverToCredentialId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("OpenedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("OpenedBy")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("OpeningFloat")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Shifts");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalStaffPattern", b =>
            {
                _ = b.Property<long>("CredentialId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PatternHash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PatternSalt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("CredentialId");

                _ = b.ToTable("StaffPatterns");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalStockMovement", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Delta")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("ProductId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Reason")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("StockAfter")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("StockBefore")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("UnitCost")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("StockMovements");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalSupportTicket", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Body")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Category")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Priority")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Subject")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("SupportTickets");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalTerminalState", b =>
            {
                _ = b.Property<long>("StationId")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("CustomerName")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("LastSeen")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Status")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("StationId");

                _ = b.HasIndex("Status");

                _ = b.ToTable("TerminalStates");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalTicket", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Barcode")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int?>("DaysAfterSale")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("ExpiresAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Minutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PromotionNote")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("SoldAt")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("SoldPrice")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("UsedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("UsedSessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("ValidityRule")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("Barcode")
                    .IsUnique();

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Tickets");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalTournament", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("CompletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("EntryFee")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Format")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Game")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("HouseCutPercent")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("PrizePool")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RunnerUpName")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("RunnerUpParticipantId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("StartedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ThirdName")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("ThirdParticipantId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("WinnerName")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("WinnerParticipantId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("Tournaments");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalTournamentMatch", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("CompletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("MatchIndex")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("NextMatchId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("NextMatchSlot")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("Participant1Id")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Participant1Name")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("Participant2Id")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Participant2Name")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Round")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("RoundName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int?>("Score1")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("Score2")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("SessionId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("StartedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("TableId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("TableName")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("TournamentId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("WinnerName")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("WinnerParticipantId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("TournamentId");

                _ = b.ToTable("TournamentMatches");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalTournamentParticipant", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CustomerId")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("Eliminated")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("FinalRank")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("PaidFee")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PaymentMethod")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Phone")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("PrizeAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("RegisteredAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Seed")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("TournamentId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.HasIndex("TournamentId");

                _ = b.ToTable("TournamentParticipants");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalWaitingCustomer", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("CancelledAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CloudId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("CustomerName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("PartySize")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Phone")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("SeatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("LocalUuid")
                    .IsUnique();

                _ = b.ToTable("WaitingCustomers");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.OutboxEvent", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Attempts")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("ChainHash")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EventType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LastError")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("Seq")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("SkipReason")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("SkippedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("IdempotencyKey")
                    .IsUnique();

                _ = b.HasIndex("SyncedAt");

                _ = b.ToTable("Outbox");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotCoupon", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("ApplicableDays")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Code")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("EndsAt")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("FirstTimeOnly")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal?>("MaxDiscount")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("MinAmount")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("StartsAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("UsageCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("UsageLimit")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("UsagePerCustomer")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("ValidFromTime")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ValidToTime")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Value")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Coupons");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotCustomer", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Balance")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("BirthDate")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("BonusMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("DeletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Email")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LocalUuid")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("LoyaltyPoints")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Notes")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Phone")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PortalCode")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("QrTokenHash")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SyncStatus")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Customers");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotCustomerCampaign", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("DaysOfWeekCsv")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("DiscountPercent")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EndTime")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("EndsOn")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LastSyncedJson")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("StacksWithVisitDiscount")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("StartTime")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("StartsOn")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PublicId")
                    .IsUnique();

                _ = b.ToTable("CustomerCampaigns");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotDevice", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("DeviceNo")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Devices");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotGame", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Barcode")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("BuyPrice")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ImageUrl")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Platform")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("SellPrice")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Games");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotOverrideCredential", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("CanDiscount")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PermissionsJson")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PinHash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PinSalt")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Role")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("RoleSlug")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("OverrideCredentials");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotProduct", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Barcode")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("CategoryId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("CategoryPublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("Cost")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Description")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("IsIngredient")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LastSyncedJson")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("MinStock")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PrepStation")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Price")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Stock")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("TaxRate")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("TracksStock")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Unit")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PublicId")
                    .IsUnique();

                _ = b.ToTable("Products");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotProductCategory", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LastSyncedJson")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PublicId")
                    .IsUnique();

                _ = b.ToTable("ProductCategories");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotPromotion", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("ApplicableCategoriesCsv")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DaysOfWeekCsv")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("EndTime")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("EndsAt")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("FirstTimeOnly")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LastSyncedJson")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("MaxDiscount")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal?>("MinBasket")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("OfflineAllowed")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("Priority")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("StartTime")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("StartsAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("UsageCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("UsageLimit")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("UsagePerCustomer")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Value")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PublicId")
                    .IsUnique();

                _ = b.ToTable("Promotions");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotRecipeItem", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("ComponentProductId")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("ProductId")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("Quantity")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("RecipeItems");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTable", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("CategoryId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("CategoryName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("CategorySort")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("DefaultTariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("DefaultTariffPublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Icon")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsActive")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasDefaultValue(true);

                _ = b.Property<string>("LastSyncedJson")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("OwnDefaultTariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Zone")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PublicId")
                    .IsUnique();

                _ = b.ToTable("Tables");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTableCategory", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("DefaultTariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("SortOrder")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("TableCategories");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTariff", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("CategoryIdsJson")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("CloudUpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int?>("DurationMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("HourlyRate")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("IncrementMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("IncrementPrice")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LastSyncedJson")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("MinCharge")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("MinDurationMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("MinimumMinutes")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("OpeningFee")
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("PricingIncludesPlayers")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PublicId")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Revision")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("RoundingStep")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("RoundingType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Type")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("PublicId")
                    .IsUnique();

                _ = b.ToTable("Tariffs");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotTariffSchedule", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("DayOfWeek")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("EndTime")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal?>("MinCharge")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("OpeningFee")
                    .HasColumnType("TEXT");

                _ = b.Property<decimal>("Price")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("StartTime")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("TariffId")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.ToTable("TariffSchedules");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotVisitDiscountProgram", b =>
            {
                _ = b.Property<long>("Id")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("HoldLastTier")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("IsActive")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("VisitDiscountPrograms");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SnapshotVisitDiscountTier", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<decimal>("DiscountPercent")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("SyncedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("VisitNumber")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("VisitNumber")
                    .IsUnique();

                _ = b.ToTable("VisitDiscountTiers");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.SyncLog", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("BatchId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("Direction")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("FailCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("FinishedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("OkCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("StartedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("SyncLogs");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.TariffMutation", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("AttemptCount")
                    .HasColumnType("INTEGER");

                _ = b.Property<int?>("BaseRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset?>("CompletedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("IdempotencyKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("LastAttemptAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LastErrorCode")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LastErrorMessage")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("LocalTariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<DateTimeOffset>("NextAttemptAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("OperationId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("OperationType")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("PayloadHash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int?>("RemoteRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("RemoteTariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<int>("State")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("TariffPublicId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("State", "NextAttemptAt");

                _ = b.HasIndex("TariffPublicId", "Id");

                _ = b.ToTable("TariffMutations");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.TariffSyncConflict", b =>
            {
                _ = b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("BaseSnapshotJson")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ConflictingFieldsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset>("DetectedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("DetectedSource")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("LocalRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("LocalSnapshotJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("LocalTariffId")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("RelatedOperationIdsJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<int>("RemoteRevision")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("RemoteSnapshotJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("ResolutionType")
                    .HasColumnType("TEXT");

                _ = b.Property<DateTimeOffset?>("ResolvedAt")
                    .HasColumnType("TEXT");

                _ = b.Property<int>("State")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("TariffPublicId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("TariffPublicId", "State");

                _ = b.ToTable("TariffSyncConflicts");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchangeItem", b =>
            {
                _ = b.HasOne("RalteTor.Edge.Data.LocalGameExchange", null)
                    .WithMany("Items")
                    .HasForeignKey("ExchangeId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalOrderItem", b =>
            {
                _ = b.HasOne("RalteTor.Edge.Data.LocalOrder", null)
                    .WithMany("Items")
                    .HasForeignKey("OrderId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalGameExchange", b =>
            {
                _ = b.Navigation("Items");
            });

        modelBuilder.Entity("RalteTor.Edge.Data.LocalOrder", b =>
            {
                _ = b.Navigation("Items");
            });
#pragma warning restore 612, 618
    }
}

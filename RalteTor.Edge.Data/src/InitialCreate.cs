/*
 * Builds the whole starting SQLite schema: 55 tables with their primary keys, two cascading
 * foreign keys, and the indexes, which Down drops again in exact reverse of creation. The tables
 * are created in name order, except GameExchangeItems and OrderItems, which come last because
 * their foreign keys need GameExchanges and Orders to exist already. All indexes are created after
 * the last table. Most cross-table ids, such as CustomerId, SessionId and TableId, are plain
 * integer columns with no constraint, so the database neither checks them nor removes dependent
 * rows. Many tables pair a uniquely indexed LocalUuid with an integer SyncStatus. Decimals and
 * timestamps are stored as TEXT and booleans as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <summary>The first tables: every table the later migrations assume, as they stood before them.</summary>
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20260801000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Action and Description are required, so a row can name no credential, entity or
            // amount. Unlike the other tables' timestamps, CreatedAt is typed as string, so its
            // index orders whatever text is written. The Sqlite:Autoincrement annotation means a
            // deleted id is never handed out again. For example, if ids 1 to 5 exist and 5 is
            // deleted, the next row gets 6.
            migrationBuilder.CreateTable(
                name: "ActivityLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<string>(type: "TEXT", nullable: false),
                    CredentialId = table.Column<long>(type: "INTEGER", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    EntityId = table.Column<long>(type: "INTEGER", nullable: true),
                    EntityType = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Via = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ActivityLogs", x => x.Id);
                });

            // AgentId is plain text and is not tied to AgentDevices. DeliveredAt may be null, and
            // the composite index on AgentId and DeliveredAt serves lookups of one agent's
            // commands by delivery state. Kind and PayloadJson are required text.
            migrationBuilder.CreateTable(
                name: "AgentCommands",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AgentId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeliveredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AgentCommands", x => x.Id);
                });

            // The key is the text AgentId supplied by the writer rather than a generated number,
            // so inserting an AgentId already present fails. StationId is required and indexed
            // without uniqueness, so one station may have several agents. LastSeen may be null,
            // while PairedAt, State and HmacSecret are required.
            migrationBuilder.CreateTable(
                name: "AgentDevices",
                columns: table => new
                {
                    AgentId = table.Column<string>(type: "TEXT", nullable: false),
                    HmacSecret = table.Column<string>(type: "TEXT", nullable: false),
                    LastSeen = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    PairedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    StationId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the string AgentId, so there is one device row per agent.
                    table.PrimaryKey("PK_AgentDevices", x => x.AgentId);
                });

            // Uses the same AgentId key as AgentDevices, but no foreign key joins the two tables,
            // so either row can exist without the other. Because AgentId is the primary key, each
            // agent has at most one heartbeat row, and a new heartbeat has to replace the old one
            // rather than add beside it. LastSeen is required here, unlike in AgentDevices.
            migrationBuilder.CreateTable(
                name: "AgentHeartbeats",
                columns: table => new
                {
                    AgentId = table.Column<string>(type: "TEXT", nullable: false),
                    LastSeen = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    StationId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // One row per AgentId.
                    table.PrimaryKey("PK_AgentHeartbeats", x => x.AgentId);
                });

            // BalanceBefore, Delta and BalanceAfter are all required decimals stored as TEXT. No
            // check constraint relates them, so the code that writes them keeps them consistent.
            // CustomerId is required, while OrderId, PaymentId, SessionId and AuthBy are optional
            // plain integers. LocalUuid has a unique index. IdempotencyKey is nullable and has no
            // index in this schema.
            migrationBuilder.CreateTable(
                name: "BalanceMovements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AuthBy = table.Column<long>(type: "INTEGER", nullable: true),
                    BalanceAfter = table.Column<decimal>(type: "TEXT", nullable: false),
                    BalanceBefore = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: false),
                    Delta = table.Column<decimal>(type: "TEXT", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    OrderId = table.Column<long>(type: "INTEGER", nullable: true),
                    PaymentId = table.Column<long>(type: "INTEGER", nullable: true),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BalanceMovements", x => x.Id);
                });

            // Amount and the text Type are required. ShiftId and CredentialId are optional
            // integers with no foreign key, so a movement can exist outside any shift. LocalUuid
            // is unique and SyncStatus is an integer code.
            migrationBuilder.CreateTable(
                name: "CashMovements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CredentialId = table.Column<long>(type: "INTEGER", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    ShiftId = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashMovements", x => x.Id);
                });

            // Kind, Source, State, ExpectedState and SyncStatus are stored as integer codes.
            // IdempotencyKey and PublicId are required and each is unique. ConsoleDeviceId is
            // required and is uniquely indexed only for certain states, as set out at its index.
            // DueAt and ExpiresAt are required, while StartedAt, CompletedAt, DurationMs and the
            // result columns may be null. Attempts and MaxAttempts are both stored per row, and
            // AutomationEpoch is a required integer that Consoles also carries.
            migrationBuilder.CreateTable(
                name: "ConsoleCommands",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    AutomationEpoch = table.Column<long>(type: "INTEGER", nullable: false),
                    CloudCommandId = table.Column<long>(type: "INTEGER", nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ConsoleDeviceId = table.Column<long>(type: "INTEGER", nullable: false),
                    CorrelationId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    DueAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: true),
                    ExpectedState = table.Column<int>(type: "INTEGER", nullable: true),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    PublicId = table.Column<string>(type: "TEXT", nullable: false),
                    ResultCode = table.Column<string>(type: "TEXT", nullable: true),
                    ResultMessage = table.Column<string>(type: "TEXT", nullable: true),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConsoleCommands", x => x.Id);
                });

            // HostId and LocalUuid are required and each has a unique index. TableId is optional,
            // so a console need not be linked to a table. Family, PowerState and SyncStatus are
            // integer codes. AutomationEnabled and WakeOnSessionStart are booleans stored as
            // INTEGER 0 or 1. LastAddress, FirstSeenAt and LastSeenAt are required.
            migrationBuilder.CreateTable(
                name: "Consoles",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AutomationEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AutomationEpoch = table.Column<long>(type: "INTEGER", nullable: false),
                    Family = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    HostId = table.Column<string>(type: "TEXT", nullable: false),
                    HostName = table.Column<string>(type: "TEXT", nullable: true),
                    HostType = table.Column<string>(type: "TEXT", nullable: true),
                    LastAddress = table.Column<string>(type: "TEXT", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    PowerState = table.Column<int>(type: "INTEGER", nullable: false),
                    RunningAppName = table.Column<string>(type: "TEXT", nullable: true),
                    RunningAppTitleId = table.Column<string>(type: "TEXT", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    SystemVersion = table.Column<string>(type: "TEXT", nullable: true),
                    TableId = table.Column<long>(type: "INTEGER", nullable: true),
                    WakeCredentialProtected = table.Column<string>(type: "TEXT", nullable: true),
                    WakeCredentialUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    WakeOnSessionStart = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Consoles", x => x.Id);
                });

            // Code is required but has no index and no uniqueness, so the database accepts two
            // coupons with the same code. The limits UsageLimit, UsagePerCustomer, MinAmount and
            // MaxDiscount, and the window StartsAt and EndsAt, are all nullable. ValidFromTime and
            // ValidToTime are free text. UsageCount is a required integer.
            migrationBuilder.CreateTable(
                name: "Coupons",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ApplicableDays = table.Column<string>(type: "TEXT", nullable: true),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    EndsAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    FirstTimeOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    MaxDiscount = table.Column<decimal>(type: "TEXT", nullable: true),
                    MinAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    StartsAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    UsageCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UsageLimit = table.Column<int>(type: "INTEGER", nullable: true),
                    UsagePerCustomer = table.Column<int>(type: "INTEGER", nullable: true),
                    ValidFromTime = table.Column<string>(type: "TEXT", nullable: true),
                    ValidToTime = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Coupons", x => x.Id);
                });

            // CouponId is required and CustomerId optional, and neither is a foreign key.
            // CouponCode and DiscountType may be null, while BasketTotal and DiscountAmount are
            // required decimals. LocalUuid is unique. The composite index on CouponId and
            // CustomerId allows any number of rows for the same pair.
            migrationBuilder.CreateTable(
                name: "CouponUsages",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BasketTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CouponCode = table.Column<string>(type: "TEXT", nullable: true),
                    CouponId = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountType = table.Column<string>(type: "TEXT", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    OrderId = table.Column<long>(type: "INTEGER", nullable: true),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CouponUsages", x => x.Id);
                });

            // PublicId is nullable yet uniquely indexed. Revision is a required integer and
            // LastSyncedJson an optional text snapshot. DaysOfWeekCsv, StartTime and EndTime are
            // optional text, DiscountPercent is a required decimal, and StacksWithVisitDiscount is
            // a boolean.
            migrationBuilder.CreateTable(
                name: "CustomerCampaigns",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DaysOfWeekCsv = table.Column<string>(type: "TEXT", nullable: true),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    EndTime = table.Column<string>(type: "TEXT", nullable: true),
                    EndsOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedJson = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PublicId = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    StacksWithVisitDiscount = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<string>(type: "TEXT", nullable: true),
                    StartsOn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerCampaigns", x => x.Id);
                });

            // LocalUuid is nullable here and has no index, unlike most other tables. Phone, Email,
            // PortalCode and QrTokenHash are optional and not unique, so the database does not
            // stop duplicates. Balance is a required decimal, and LoyaltyPoints and BonusMinutes
            // are required integers. DeletedAt may be null, and CreatedAt is nullable while
            // SyncedAt is required.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Balance = table.Column<decimal>(type: "TEXT", nullable: false),
                    BirthDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    BonusMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: true),
                    LoyaltyPoints = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    PortalCode = table.Column<string>(type: "TEXT", nullable: true),
                    QrTokenHash = table.Column<string>(type: "TEXT", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // All columns are required. DeviceNo has no unique index, so the database accepts
            // repeated numbers. There is no LocalUuid or SyncStatus, only a required SyncedAt.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceNo = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Devices", x => x.Id);
                });

            // DeviceServiceId is indexed but is not a foreign key, so deleting a DeviceServices
            // row leaves its events in place. Status is required text, while Note and StaffName
            // are optional.
            migrationBuilder.CreateTable(
                name: "DeviceServiceEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DeviceServiceId = table.Column<long>(type: "INTEGER", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    StaffName = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceServiceEvents", x => x.Id);
                });

            // Carries three separate unique keys, LocalUuid, ServiceNo and TrackingToken, all
            // required, so a second row repeating any one of them is rejected. Status is indexed
            // without uniqueness. EstimatedCost, FinalCost, CloudId, DeletedAt, ReadyAt and
            // DeliveredAt may be null, and ReceivedAt is required.
            migrationBuilder.CreateTable(
                name: "DeviceServices",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    CustomerPhone = table.Column<string>(type: "TEXT", nullable: true),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    DeliveredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    DeviceName = table.Column<string>(type: "TEXT", nullable: false),
                    DeviceType = table.Column<string>(type: "TEXT", nullable: true),
                    EstimatedCost = table.Column<decimal>(type: "TEXT", nullable: true),
                    FinalCost = table.Column<decimal>(type: "TEXT", nullable: true),
                    IsPaid = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Problem = table.Column<string>(type: "TEXT", nullable: true),
                    ReadyAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ReceivedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    ServiceNo = table.Column<string>(type: "TEXT", nullable: false),
                    StaffName = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackingToken = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceServices", x => x.Id);
                });

            // Amount, Category, Title and ExpenseDate are required. CloudId is optional.
            // PaidFromDrawer is a boolean stored as INTEGER. LocalUuid has a unique index.
            migrationBuilder.CreateTable(
                name: "Expenses",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ExpenseDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    PaidFromDrawer = table.Column<bool>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Expenses", x => x.Id);
                });

            // GivenTotal, TakenTotal and NetAmount are required decimals that no constraint
            // relates to one another. ExchangeNo and LocalUuid are each unique. Line items live in
            // GameExchangeItems and are removed by cascade when their exchange row is deleted.
            migrationBuilder.CreateTable(
                name: "GameExchanges",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerPhone = table.Column<string>(type: "TEXT", nullable: true),
                    DeletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ExchangeNo = table.Column<string>(type: "TEXT", nullable: false),
                    GivenTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    NetAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TakenTotal = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GameExchanges", x => x.Id);
                });

            // Barcode is optional and not unique. SyncedAt is nullable here, unlike the catalogue
            // tables that require it. BuyPrice and SellPrice are required decimals.
            migrationBuilder.CreateTable(
                name: "Games",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    BuyPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    ImageUrl = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Platform = table.Column<string>(type: "TEXT", nullable: true),
                    SellPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Games", x => x.Id);
                });

            // Only the key is indexed, so a query for rows whose AppliedAt is null scans the
            // table. Kind and PayloadJson are required.
            migrationBuilder.CreateTable(
                name: "Inbox",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AppliedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Inbox", x => x.Id);
                });

            // Every column except SessionId is required, including Mac, InternalIp and User.
            // LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "IpLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InternalIp = table.Column<string>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Mac = table.Column<string>(type: "TEXT", nullable: false),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Timestamp = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    User = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IpLogs", x => x.Id);
                });

            // Delta, PointsBefore and PointsAfter are integers, while MonetaryValue is an optional
            // decimal. No check constraint relates the three point columns. CustomerId is
            // required, and OrderId, PaymentId, SessionId and CloudId are optional.
            migrationBuilder.CreateTable(
                name: "LoyaltyMovements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: false),
                    Delta = table.Column<int>(type: "INTEGER", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    MonetaryValue = table.Column<decimal>(type: "TEXT", nullable: true),
                    OrderId = table.Column<long>(type: "INTEGER", nullable: true),
                    PaymentId = table.Column<long>(type: "INTEGER", nullable: true),
                    PointsAfter = table.Column<int>(type: "INTEGER", nullable: false),
                    PointsBefore = table.Column<int>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoyaltyMovements", x => x.Id);
                });

            // A key-value table. Both columns are required text, and the key column is the primary
            // key, so each Key holds exactly one Value and writing an existing Key must update the
            // row rather than insert a new one.
            migrationBuilder.CreateTable(
                name: "Meta",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Meta", x => x.Key);
                });

            // TableId is required and SessionId optional, and neither is a foreign key. Total and
            // DiscountAmount are required decimals. Status is text. LocalUuid is unique.
            // OrderItems rows point here by a cascading foreign key, so deleting an order deletes
            // its items.
            migrationBuilder.CreateTable(
                name: "Orders",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountAuthorizedBy = table.Column<long>(type: "INTEGER", nullable: true),
                    DiscountReason = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    RefundReason = table.Column<string>(type: "TEXT", nullable: true),
                    RefundedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TableId = table.Column<long>(type: "INTEGER", nullable: false),
                    Total = table.Column<decimal>(type: "TEXT", nullable: false),
                    TransferredFromTable = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Orders", x => x.Id);
                });

            // IdempotencyKey is required and unique, so enqueuing the same key twice fails at the
            // second insert. Seq is a required integer with no index or uniqueness. SyncedAt is
            // indexed, which serves lookups of rows still waiting with a null SyncedAt. SkippedAt
            // and SkipReason, LastError and ChainHash may be null, and Attempts is a required
            // counter.
            migrationBuilder.CreateTable(
                name: "Outbox",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    ChainHash = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: false),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    Seq = table.Column<long>(type: "INTEGER", nullable: false),
                    SkipReason = table.Column<string>(type: "TEXT", nullable: true),
                    SkippedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Outbox", x => x.Id);
                });

            // PinHash and PinSalt are both required text. PermissionsJson and RoleSlug may be null
            // while Role is required. CanDiscount is a boolean. There is no unique index on Name.
            migrationBuilder.CreateTable(
                name: "OverrideCredentials",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CanDiscount = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PermissionsJson = table.Column<string>(type: "TEXT", nullable: true),
                    PinHash = table.Column<string>(type: "TEXT", nullable: false),
                    PinSalt = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    RoleSlug = table.Column<string>(type: "TEXT", nullable: true),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OverrideCredentials", x => x.Id);
                });

            // IdempotencyKey is nullable and uniquely indexed, so keyless payments never collide
            // with one another while two rows sharing a non-null key do. LocalUuid is unique.
            // ReceivableId is indexed but is not a foreign key. OrderId, SessionId and CustomerId
            // are optional plain integers.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Method = table.Column<string>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    OrderId = table.Column<long>(type: "INTEGER", nullable: true),
                    ReceivableId = table.Column<long>(type: "INTEGER", nullable: true),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TakenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payments", x => x.Id);
                });

            // PublicId is nullable and unique, Revision is required, and LastSyncedJson is an
            // optional snapshot. SortOrder is a required integer.
            migrationBuilder.CreateTable(
                name: "ProductCategories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedJson = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PublicId = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductCategories", x => x.Id);
                });

            // CategoryId and CategoryPublicId are both optional and neither is a foreign key, so a
            // product may name a category that does not exist. Stock and MinStock are required
            // decimals, while Cost and TaxRate are optional. TracksStock and IsIngredient are
            // booleans. PublicId is nullable and unique.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    CategoryId = table.Column<long>(type: "INTEGER", nullable: true),
                    CategoryPublicId = table.Column<string>(type: "TEXT", nullable: true),
                    Cost = table.Column<decimal>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsIngredient = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedJson = table.Column<string>(type: "TEXT", nullable: true),
                    MinStock = table.Column<decimal>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PrepStation = table.Column<string>(type: "TEXT", nullable: true),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    PublicId = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    Stock = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    TaxRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    TracksStock = table.Column<bool>(type: "INTEGER", nullable: false),
                    Unit = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Products", x => x.Id);
                });

            // PromotionId is required and CustomerId optional. BasketTotal and DiscountAmount are
            // required decimals. LocalUuid is unique. The composite index on PromotionId and
            // CustomerId is not unique, so the database lets a customer redeem the same promotion
            // more than once.
            migrationBuilder.CreateTable(
                name: "PromotionRedemptions",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BasketTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    PromotionId = table.Column<long>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PromotionRedemptions", x => x.Id);
                });

            // Priority and UsageCount are required integers, while UsageLimit and UsagePerCustomer
            // may be null. ApplicableCategoriesCsv and DaysOfWeekCsv are optional text.
            // OfflineAllowed and FirstTimeOnly are booleans. PublicId is nullable and unique, and
            // Revision is required.
            migrationBuilder.CreateTable(
                name: "Promotions",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ApplicableCategoriesCsv = table.Column<string>(type: "TEXT", nullable: true),
                    DaysOfWeekCsv = table.Column<string>(type: "TEXT", nullable: true),
                    EndTime = table.Column<string>(type: "TEXT", nullable: true),
                    EndsAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    FirstTimeOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedJson = table.Column<string>(type: "TEXT", nullable: true),
                    MaxDiscount = table.Column<decimal>(type: "TEXT", nullable: true),
                    MinBasket = table.Column<decimal>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    OfflineAllowed = table.Column<bool>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    PublicId = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<string>(type: "TEXT", nullable: true),
                    StartsAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    UsageCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UsageLimit = table.Column<int>(type: "INTEGER", nullable: true),
                    UsagePerCustomer = table.Column<int>(type: "INTEGER", nullable: true),
                    Value = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Promotions", x => x.Id);
                });

            // CustomerId is required and indexed without uniqueness, so a customer can hold many
            // receivables. Payments refer back through their plain ReceivableId column. Amount is
            // a required decimal, and LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "Receivables",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    AuthorizedBy = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    CredentialId = table.Column<long>(type: "INTEGER", nullable: true),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Receivables", x => x.Id);
                });

            // ProductId and ComponentProductId both point at products by plain integer, with no
            // foreign key and no index, so a lookup by either column scans the table. Quantity is
            // a required decimal.
            migrationBuilder.CreateTable(
                name: "RecipeItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ComponentProductId = table.Column<long>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<long>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecipeItems", x => x.Id);
                });

            // DeviceId is required and is not a foreign key. Amount and ExtraFee are required
            // decimals. DueAt, ReturnedAt and ReturnCondition may be null, and IsPaid is a
            // boolean. LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "Rentals",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<long>(type: "INTEGER", nullable: false),
                    DueAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ExtraFee = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsPaid = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    RentedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    RenterIdNumber = table.Column<string>(type: "TEXT", nullable: true),
                    RenterPhone = table.Column<string>(type: "TEXT", nullable: true),
                    ReturnCondition = table.Column<string>(type: "TEXT", nullable: true),
                    ReturnedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Rentals", x => x.Id);
                });

            // CustomerName, ReservedAt, DurationMinutes and PartySize are required. TableId,
            // CustomerId and SessionId are optional plain integers. LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "Reservations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    PartySize = table.Column<int>(type: "INTEGER", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    ReservedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TableId = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reservations", x => x.Id);
                });

            // SessionId and Reason are required. OriginShiftId, AuthBy and CloudId may be null.
            // LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "Reversals",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AuthBy = table.Column<long>(type: "INTEGER", nullable: true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    OriginShiftId = table.Column<long>(type: "INTEGER", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reversals", x => x.Id);
                });

            // Status here is an integer code and is indexed, whereas many other tables keep Status
            // as text. PausedIntervalsJson is required, so some text has to be stored even for a
            // session that was never paused. TableId and TariffId are required plain integers. The
            // money columns are required decimals, while EndedAt, PlannedMinutes, CustomerId and
            // the refund columns may be null. LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ArrivedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    AutoPauseEndsAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    AutoPausedPlannedMinutes = table.Column<int>(type: "INTEGER", nullable: true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CustomerId = table.Column<long>(type: "INTEGER", nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountAuthorizedBy = table.Column<long>(type: "INTEGER", nullable: true),
                    DiscountReason = table.Column<string>(type: "TEXT", nullable: true),
                    EndedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    FreeAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    FreeReason = table.Column<string>(type: "TEXT", nullable: true),
                    IsFree = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    PaidAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PausedIntervalsJson = table.Column<string>(type: "TEXT", nullable: false),
                    PlannedMinutes = table.Column<int>(type: "INTEGER", nullable: true),
                    PlayerCount = table.Column<int>(type: "INTEGER", nullable: false),
                    PrepaidAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PricingSnapshotJson = table.Column<string>(type: "TEXT", nullable: true),
                    RefundReason = table.Column<string>(type: "TEXT", nullable: true),
                    RefundedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    RefundedBy = table.Column<long>(type: "INTEGER", nullable: true),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TableId = table.Column<long>(type: "INTEGER", nullable: false),
                    TariffId = table.Column<long>(type: "INTEGER", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TransferredAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TransferredFrom = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                });

            // Each row records one priced stretch of a session, with SessionId, TariffId and
            // TariffName required and EndedAt optional. The index on SessionId and Id returns one
            // session's periods in insertion-id order. LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "SessionTariffPeriods",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BilledMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EndedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    PlayerCount = table.Column<int>(type: "INTEGER", nullable: false),
                    PricingSnapshotJson = table.Column<string>(type: "TEXT", nullable: true),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TariffId = table.Column<long>(type: "INTEGER", nullable: false),
                    TariffName = table.Column<string>(type: "TEXT", nullable: false),
                    VariableAmount = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionTariffPeriods", x => x.Id);
                });

            // FromSessionId, ToSessionId and FromTableName are required, while TariffName is
            // optional. Amount and DurationMinutes are required. Neither session id is a foreign
            // key.
            migrationBuilder.CreateTable(
                name: "SessionTransfers",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    FromSessionId = table.Column<long>(type: "INTEGER", nullable: false),
                    FromTableName = table.Column<string>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TariffName = table.Column<string>(type: "TEXT", nullable: true),
                    ToSessionId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionTransfers", x => x.Id);
                });

            // OpenedAt, OpenedBy and OpeningFloat are required. ClosedAt, ClosedBy, ClosingCount
            // and HandedOverToCredentialId may be null. LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "Shifts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClosedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ClosedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ClosingCount = table.Column<decimal>(type: "TEXT", nullable: true),
                    HandedOverToCredentialId = table.Column<long>(type: "INTEGER", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    OpenedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    OpenedBy = table.Column<string>(type: "TEXT", nullable: false),
                    OpeningFloat = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Shifts", x => x.Id);
                });

            // The key is CredentialId with no Sqlite:Autoincrement annotation, so one pattern row
            // exists per credential and the writer supplies the key. PatternHash and PatternSalt
            // are both required.
            migrationBuilder.CreateTable(
                name: "StaffPatterns",
                columns: table => new
                {
                    CredentialId = table.Column<long>(type: "INTEGER", nullable: false),
                    PatternHash = table.Column<string>(type: "TEXT", nullable: false),
                    PatternSalt = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // One row per CredentialId.
                    table.PrimaryKey("PK_StaffPatterns", x => x.CredentialId);
                });

            // StockBefore, Delta and StockAfter are required decimals that no constraint relates.
            // UnitCost may be null. ProductId is required and is not a foreign key. LocalUuid is
            // unique.
            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Delta = table.Column<decimal>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    ProductId = table.Column<long>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    StockAfter = table.Column<decimal>(type: "TEXT", nullable: false),
                    StockBefore = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    UnitCost = table.Column<decimal>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockMovements", x => x.Id);
                });

            // BatchId, Direction, OkCount, FailCount and StartedAt are required, while FinishedAt
            // may be null. There is no LocalUuid or SyncStatus.
            migrationBuilder.CreateTable(
                name: "SyncLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BatchId = table.Column<string>(type: "TEXT", nullable: false),
                    Direction = table.Column<int>(type: "INTEGER", nullable: false),
                    FailCount = table.Column<int>(type: "INTEGER", nullable: false),
                    FinishedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    OkCount = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SyncLogs", x => x.Id);
                });

            // DefaultTariffId is optional and not a foreign key. SortOrder is a required integer.
            migrationBuilder.CreateTable(
                name: "TableCategories",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DefaultTariffId = table.Column<long>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TableCategories", x => x.Id);
                });

            // Each table row keeps its own required CategoryName and CategorySort beside the
            // optional CategoryId. Nothing links them to TableCategories, so the category name and
            // order live on the row itself. Status, Type, Zone and Icon are required text.
            migrationBuilder.CreateTable(
                name: "Tables",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CategoryId = table.Column<long>(type: "INTEGER", nullable: true),
                    CategoryName = table.Column<string>(type: "TEXT", nullable: false),
                    CategorySort = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultTariffId = table.Column<long>(type: "INTEGER", nullable: true),
                    Icon = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    Zone = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tables", x => x.Id);
                });

            // State and OperationType are integer codes. The index on State and NextAttemptAt
            // serves scans by state in due order, and the index on TariffPublicId and Id lists one
            // tariff's mutations in insertion order. OperationId and IdempotencyKey are required
            // but have no unique index. BaseRevision, RemoteRevision and RemoteTariffId may be
            // null.
            migrationBuilder.CreateTable(
                name: "TariffMutations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    BaseRevision = table.Column<int>(type: "INTEGER", nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: false),
                    LastAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    LastErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    LocalTariffId = table.Column<long>(type: "INTEGER", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    OperationId = table.Column<string>(type: "TEXT", nullable: false),
                    OperationType = table.Column<int>(type: "INTEGER", nullable: false),
                    PayloadHash = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteRevision = table.Column<int>(type: "INTEGER", nullable: true),
                    RemoteTariffId = table.Column<long>(type: "INTEGER", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    TariffPublicId = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TariffMutations", x => x.Id);
                });

            // PublicId is nullable and unique, Revision is required, and LastSyncedJson is an
            // optional snapshot. The pricing fields are all required: HourlyRate, IncrementPrice,
            // MinCharge, OpeningFee, IncrementMinutes, MinimumMinutes, MinDurationMinutes and
            // RoundingStep. DurationMinutes and CategoryIdsJson may be null.
            migrationBuilder.CreateTable(
                name: "Tariffs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CategoryIdsJson = table.Column<string>(type: "TEXT", nullable: true),
                    CloudUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    DurationMinutes = table.Column<int>(type: "INTEGER", nullable: true),
                    HourlyRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IncrementMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    IncrementPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSyncedJson = table.Column<string>(type: "TEXT", nullable: true),
                    MinCharge = table.Column<decimal>(type: "TEXT", nullable: false),
                    MinDurationMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    MinimumMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    OpeningFee = table.Column<decimal>(type: "TEXT", nullable: false),
                    PricingIncludesPlayers = table.Column<bool>(type: "INTEGER", nullable: false),
                    PublicId = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    RoundingStep = table.Column<int>(type: "INTEGER", nullable: false),
                    RoundingType = table.Column<string>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tariffs", x => x.Id);
                });

            // TariffId is required but has no foreign key and no index. DayOfWeek is a nullable
            // integer. StartTime and EndTime are required text. Price and OpeningFee are required,
            // while MinCharge is optional.
            migrationBuilder.CreateTable(
                name: "TariffSchedules",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DayOfWeek = table.Column<int>(type: "INTEGER", nullable: true),
                    EndTime = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    MinCharge = table.Column<decimal>(type: "TEXT", nullable: true),
                    OpeningFee = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    StartTime = table.Column<string>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    TariffId = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TariffSchedules", x => x.Id);
                });

            // Holds local, remote and optional base snapshots as JSON text along with both
            // revision numbers. State is an integer code, and the index on TariffPublicId and
            // State finds one tariff's conflicts by state. ResolutionType and ResolvedAt may be
            // null.
            migrationBuilder.CreateTable(
                name: "TariffSyncConflicts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BaseSnapshotJson = table.Column<string>(type: "TEXT", nullable: true),
                    ConflictingFieldsJson = table.Column<string>(type: "TEXT", nullable: false),
                    DetectedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DetectedSource = table.Column<string>(type: "TEXT", nullable: false),
                    LocalRevision = table.Column<int>(type: "INTEGER", nullable: false),
                    LocalSnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                    LocalTariffId = table.Column<long>(type: "INTEGER", nullable: false),
                    RelatedOperationIdsJson = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteRevision = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteSnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                    ResolutionType = table.Column<string>(type: "TEXT", nullable: true),
                    ResolvedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    TariffPublicId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TariffSyncConflicts", x => x.Id);
                });

            // The key column is StationId rather than Id, and it carries the autoincrement
            // annotation. Status is an integer code and is indexed without uniqueness. SessionId
            // and CustomerName may be null.
            migrationBuilder.CreateTable(
                name: "TerminalStates",
                columns: table => new
                {
                    StationId = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    LastSeen = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    SessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // One row per StationId.
                    table.PrimaryKey("PK_TerminalStates", x => x.StationId);
                });

            // Barcode is required and uniquely indexed, so no two tickets share a barcode. SoldAt,
            // UsedAt, UsedSessionId, ExpiresAt and DaysAfterSale may be null, while Minutes,
            // SoldPrice, Status and ValidityRule are required. LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "Tickets",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Barcode = table.Column<string>(type: "TEXT", nullable: false),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DaysAfterSale = table.Column<int>(type: "INTEGER", nullable: true),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    PromotionNote = table.Column<string>(type: "TEXT", nullable: true),
                    SoldAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SoldPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    UsedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    UsedSessionId = table.Column<long>(type: "INTEGER", nullable: true),
                    ValidityRule = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tickets", x => x.Id);
                });

            // Id has no Sqlite:Autoincrement annotation, unlike most integer keys here, so
            // AUTOINCREMENT's rule against reusing ids does not apply to it. HoldLastTier and
            // IsActive are booleans.
            migrationBuilder.CreateTable(
                name: "VisitDiscountPrograms",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false),
                    HoldLastTier = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VisitDiscountPrograms", x => x.Id);
                });

            // VisitNumber is required and uniquely indexed, so each visit number maps to at most
            // one tier and its DiscountPercent.
            migrationBuilder.CreateTable(
                name: "VisitDiscountTiers",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    VisitNumber = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_VisitDiscountTiers", x => x.Id);
                });

            // CustomerName, PartySize, Status and CreatedAt are required. SeatedAt, CancelledAt,
            // Phone, Notes and CloudId may be null. LocalUuid is unique.
            migrationBuilder.CreateTable(
                name: "WaitingCustomers",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CancelledAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    PartySize = table.Column<int>(type: "INTEGER", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    SeatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WaitingCustomers", x => x.Id);
                });

            // Created after GameExchanges because its foreign key refers to that table. GameId is
            // optional and is not a foreign key. Direction is required text. LineTotal, UnitPrice
            // and Quantity are required and are not tied together by any constraint.
            migrationBuilder.CreateTable(
                name: "GameExchangeItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Direction = table.Column<string>(type: "TEXT", nullable: false),
                    ExchangeId = table.Column<long>(type: "INTEGER", nullable: false),
                    GameId = table.Column<long>(type: "INTEGER", nullable: true),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GameExchangeItems", x => x.Id);
                    // With ReferentialAction.Cascade, deleting a GameExchanges row also deletes
                    // every item whose ExchangeId matches it.
                    table.ForeignKey(
                        name: "FK_GameExchangeItems_GameExchanges_ExchangeId",
                        column: x => x.ExchangeId,
                        principalTable: "GameExchanges",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after Orders because its foreign key refers to that table. ProductId is
            // optional and is not a foreign key, and Name and UnitPrice are stored on the item
            // itself. KitchenStatus is required, while KitchenReadyAt may be null.
            migrationBuilder.CreateTable(
                name: "OrderItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    KitchenReadyAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    KitchenStatus = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    OrderId = table.Column<long>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<long>(type: "INTEGER", nullable: true),
                    Quantity = table.Column<int>(type: "INTEGER", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrderItems", x => x.Id);
                    // With ReferentialAction.Cascade, deleting an Orders row also deletes its
                    // OrderItems rows.
                    table.ForeignKey(
                        name: "FK_OrderItems_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Non-unique index for filtering log rows by Action.
            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogs_Action",
                table: "ActivityLogs",
                column: "Action");

            // An empty descending array marks every column of the index as descending, so this
            // single-column index on the text CreatedAt is stored newest-text-first.
            migrationBuilder.CreateIndex(
                name: "IX_ActivityLogs_CreatedAt",
                table: "ActivityLogs",
                column: "CreatedAt",
                descending: new bool[0]);

            // A composite index led by AgentId, so it serves lookups by agent alone or by agent
            // together with DeliveredAt, including a null DeliveredAt.
            migrationBuilder.CreateIndex(
                name: "IX_AgentCommands_AgentId_DeliveredAt",
                table: "AgentCommands",
                columns: new[] { "AgentId", "DeliveredAt" });

            // Non-unique, allowing several agents per station.
            migrationBuilder.CreateIndex(
                name: "IX_AgentDevices_StationId",
                table: "AgentDevices",
                column: "StationId");

            // Unique, so inserting a second movement with the same LocalUuid fails instead of
            // recording the same movement twice.
            migrationBuilder.CreateIndex(
                name: "IX_BalanceMovements_LocalUuid",
                table: "BalanceMovements",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per cash movement.
            migrationBuilder.CreateIndex(
                name: "IX_CashMovements_LocalUuid",
                table: "CashMovements",
                column: "LocalUuid",
                unique: true);

            // This unique index only covers rows whose State is 1 or 8. For example, rows for
            // device 7 in State 1 and in State 8 clash with each other, while a row for device 7
            // in State 1 and another in State 3 may coexist. Rows in any other state are not
            // constrained at all.
            migrationBuilder.CreateIndex(
                name: "IX_ConsoleCommands_ConsoleDeviceId",
                table: "ConsoleCommands",
                column: "ConsoleDeviceId",
                unique: true,
                filter: "\"State\" IN (1, 8)");

            // Unique, so a second command carrying the same IdempotencyKey is rejected by the
            // database.
            migrationBuilder.CreateIndex(
                name: "IX_ConsoleCommands_IdempotencyKey",
                table: "ConsoleCommands",
                column: "IdempotencyKey",
                unique: true);

            // Unique PublicId per command.
            migrationBuilder.CreateIndex(
                name: "IX_ConsoleCommands_PublicId",
                table: "ConsoleCommands",
                column: "PublicId",
                unique: true);

            // Non-unique composite index led by State, serving scans of one state ordered by
            // DueAt.
            migrationBuilder.CreateIndex(
                name: "IX_ConsoleCommands_State_DueAt",
                table: "ConsoleCommands",
                columns: new[] { "State", "DueAt" });

            // Unique, so each HostId maps to exactly one console row.
            migrationBuilder.CreateIndex(
                name: "IX_Consoles_HostId",
                table: "Consoles",
                column: "HostId",
                unique: true);

            // Non-unique index for ordering or filtering consoles by LastSeenAt.
            migrationBuilder.CreateIndex(
                name: "IX_Consoles_LastSeenAt",
                table: "Consoles",
                column: "LastSeenAt");

            // Unique LocalUuid per console.
            migrationBuilder.CreateIndex(
                name: "IX_Consoles_LocalUuid",
                table: "Consoles",
                column: "LocalUuid",
                unique: true);

            // Non-unique composite index serving per-coupon and per-coupon-per-customer lookups.
            // It does not limit how many usages a pair may have.
            migrationBuilder.CreateIndex(
                name: "IX_CouponUsages_CouponId_CustomerId",
                table: "CouponUsages",
                columns: new[] { "CouponId", "CustomerId" });

            // Unique LocalUuid per usage row.
            migrationBuilder.CreateIndex(
                name: "IX_CouponUsages_LocalUuid",
                table: "CouponUsages",
                column: "LocalUuid",
                unique: true);

            // Unique, but SQLite treats NULLs as distinct in a unique index, so any number of
            // campaigns may lack a PublicId while two equal non-null values clash.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerCampaigns_PublicId",
                table: "CustomerCampaigns",
                column: "PublicId",
                unique: true);

            // Non-unique index for fetching one service's events.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceServiceEvents_DeviceServiceId",
                table: "DeviceServiceEvents",
                column: "DeviceServiceId");

            // Unique LocalUuid per service record.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceServices_LocalUuid",
                table: "DeviceServices",
                column: "LocalUuid",
                unique: true);

            // Unique, so no two service records share a ServiceNo.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceServices_ServiceNo",
                table: "DeviceServices",
                column: "ServiceNo",
                unique: true);

            // Non-unique index for filtering service records by Status.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceServices_Status",
                table: "DeviceServices",
                column: "Status");

            // Unique, so each TrackingToken resolves to at most one service record.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceServices_TrackingToken",
                table: "DeviceServices",
                column: "TrackingToken",
                unique: true);

            // Unique LocalUuid per expense.
            migrationBuilder.CreateIndex(
                name: "IX_Expenses_LocalUuid",
                table: "Expenses",
                column: "LocalUuid",
                unique: true);

            // Indexes the foreign key column, which speeds both reading an exchange's items and
            // the cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_GameExchangeItems_ExchangeId",
                table: "GameExchangeItems",
                column: "ExchangeId");

            // Unique, so no two exchanges share an ExchangeNo.
            migrationBuilder.CreateIndex(
                name: "IX_GameExchanges_ExchangeNo",
                table: "GameExchanges",
                column: "ExchangeNo",
                unique: true);

            // Unique LocalUuid per exchange.
            migrationBuilder.CreateIndex(
                name: "IX_GameExchanges_LocalUuid",
                table: "GameExchanges",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per IP log row.
            migrationBuilder.CreateIndex(
                name: "IX_IpLogs_LocalUuid",
                table: "IpLogs",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per loyalty movement.
            migrationBuilder.CreateIndex(
                name: "IX_LoyaltyMovements_LocalUuid",
                table: "LoyaltyMovements",
                column: "LocalUuid",
                unique: true);

            // Indexes the foreign key column for reading an order's items and for the cascade
            // delete.
            migrationBuilder.CreateIndex(
                name: "IX_OrderItems_OrderId",
                table: "OrderItems",
                column: "OrderId");

            // Unique LocalUuid per order.
            migrationBuilder.CreateIndex(
                name: "IX_Orders_LocalUuid",
                table: "Orders",
                column: "LocalUuid",
                unique: true);

            // Unique, so enqueuing a second outbox row with the same IdempotencyKey fails.
            migrationBuilder.CreateIndex(
                name: "IX_Outbox_IdempotencyKey",
                table: "Outbox",
                column: "IdempotencyKey",
                unique: true);

            // Non-unique index on SyncedAt, usable for finding rows whose SyncedAt is null or
            // ordering by it.
            migrationBuilder.CreateIndex(
                name: "IX_Outbox_SyncedAt",
                table: "Outbox",
                column: "SyncedAt");

            // Unique over non-null keys only, because SQLite lets any number of null
            // IdempotencyKey values coexist in a unique index.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_IdempotencyKey",
                table: "Payments",
                column: "IdempotencyKey",
                unique: true);

            // Unique LocalUuid per payment.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_LocalUuid",
                table: "Payments",
                column: "LocalUuid",
                unique: true);

            // Non-unique index for finding the payments made against a receivable.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_ReceivableId",
                table: "Payments",
                column: "ReceivableId");

            // Unique over non-null PublicId values, so categories without one never collide.
            migrationBuilder.CreateIndex(
                name: "IX_ProductCategories_PublicId",
                table: "ProductCategories",
                column: "PublicId",
                unique: true);

            // Unique over non-null PublicId values, so products without one never collide.
            migrationBuilder.CreateIndex(
                name: "IX_Products_PublicId",
                table: "Products",
                column: "PublicId",
                unique: true);

            // Unique LocalUuid per redemption.
            migrationBuilder.CreateIndex(
                name: "IX_PromotionRedemptions_LocalUuid",
                table: "PromotionRedemptions",
                column: "LocalUuid",
                unique: true);

            // Non-unique composite index led by PromotionId, serving per-promotion and
            // per-promotion-per-customer lookups.
            migrationBuilder.CreateIndex(
                name: "IX_PromotionRedemptions_PromotionId_CustomerId",
                table: "PromotionRedemptions",
                columns: new[] { "PromotionId", "CustomerId" });

            // Unique over non-null PublicId values, so promotions without one never collide.
            migrationBuilder.CreateIndex(
                name: "IX_Promotions_PublicId",
                table: "Promotions",
                column: "PublicId",
                unique: true);

            // Non-unique index for listing one customer's receivables.
            migrationBuilder.CreateIndex(
                name: "IX_Receivables_CustomerId",
                table: "Receivables",
                column: "CustomerId");

            // Unique LocalUuid per receivable.
            migrationBuilder.CreateIndex(
                name: "IX_Receivables_LocalUuid",
                table: "Receivables",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per rental.
            migrationBuilder.CreateIndex(
                name: "IX_Rentals_LocalUuid",
                table: "Rentals",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per reservation.
            migrationBuilder.CreateIndex(
                name: "IX_Reservations_LocalUuid",
                table: "Reservations",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per reversal.
            migrationBuilder.CreateIndex(
                name: "IX_Reversals_LocalUuid",
                table: "Reversals",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per session.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_LocalUuid",
                table: "Sessions",
                column: "LocalUuid",
                unique: true);

            // Non-unique index on the integer Status code, serving lookups of sessions in a given
            // state.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_Status",
                table: "Sessions",
                column: "Status");

            // Unique LocalUuid per tariff period.
            migrationBuilder.CreateIndex(
                name: "IX_SessionTariffPeriods_LocalUuid",
                table: "SessionTariffPeriods",
                column: "LocalUuid",
                unique: true);

            // A composite index on SessionId then Id, so one session's periods come back in
            // insertion-id order without a separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_SessionTariffPeriods_SessionId_Id",
                table: "SessionTariffPeriods",
                columns: new[] { "SessionId", "Id" });

            // Unique LocalUuid per transfer.
            migrationBuilder.CreateIndex(
                name: "IX_SessionTransfers_LocalUuid",
                table: "SessionTransfers",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per shift.
            migrationBuilder.CreateIndex(
                name: "IX_Shifts_LocalUuid",
                table: "Shifts",
                column: "LocalUuid",
                unique: true);

            // Unique LocalUuid per stock movement.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_LocalUuid",
                table: "StockMovements",
                column: "LocalUuid",
                unique: true);

            // Non-unique index led by State, serving scans of mutations in one state ordered by
            // NextAttemptAt.
            migrationBuilder.CreateIndex(
                name: "IX_TariffMutations_State_NextAttemptAt",
                table: "TariffMutations",
                columns: new[] { "State", "NextAttemptAt" });

            // Non-unique index listing one tariff's mutations in insertion-id order.
            migrationBuilder.CreateIndex(
                name: "IX_TariffMutations_TariffPublicId_Id",
                table: "TariffMutations",
                columns: new[] { "TariffPublicId", "Id" });

            // Unique over non-null PublicId values, so tariffs without one never collide.
            migrationBuilder.CreateIndex(
                name: "IX_Tariffs_PublicId",
                table: "Tariffs",
                column: "PublicId",
                unique: true);

            // Non-unique index for finding one tariff's conflicts in a given state.
            migrationBuilder.CreateIndex(
                name: "IX_TariffSyncConflicts_TariffPublicId_State",
                table: "TariffSyncConflicts",
                columns: new[] { "TariffPublicId", "State" });

            // Non-unique index on the integer Status code of each station row.
            migrationBuilder.CreateIndex(
                name: "IX_TerminalStates_Status",
                table: "TerminalStates",
                column: "Status");

            // Unique, so two tickets with the same Barcode cannot both be stored.
            migrationBuilder.CreateIndex(
                name: "IX_Tickets_Barcode",
                table: "Tickets",
                column: "Barcode",
                unique: true);

            // Unique LocalUuid per ticket.
            migrationBuilder.CreateIndex(
                name: "IX_Tickets_LocalUuid",
                table: "Tickets",
                column: "LocalUuid",
                unique: true);

            // Unique, so each VisitNumber has at most one tier.
            migrationBuilder.CreateIndex(
                name: "IX_VisitDiscountTiers_VisitNumber",
                table: "VisitDiscountTiers",
                column: "VisitNumber",
                unique: true);

            // Unique LocalUuid per waiting-list entry.
            migrationBuilder.CreateIndex(
                name: "IX_WaitingCustomers_LocalUuid",
                table: "WaitingCustomers",
                column: "LocalUuid",
                unique: true);
        
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // OrderItems and GameExchangeItems go first because their foreign keys point at Orders
            // and GameExchanges, which are dropped further down. From here on, every table is
            // dropped in exact reverse of its creation order.
            migrationBuilder.DropTable(
                name: "OrderItems");

            migrationBuilder.DropTable(
                name: "GameExchangeItems");

            migrationBuilder.DropTable(
                name: "WaitingCustomers");

            migrationBuilder.DropTable(
                name: "VisitDiscountTiers");

            migrationBuilder.DropTable(
                name: "VisitDiscountPrograms");

            migrationBuilder.DropTable(
                name: "Tickets");

            migrationBuilder.DropTable(
                name: "TerminalStates");

            migrationBuilder.DropTable(
                name: "TariffSyncConflicts");

            migrationBuilder.DropTable(
                name: "TariffSchedules");

            migrationBuilder.DropTable(
                name: "Tariffs");

            migrationBuilder.DropTable(
                name: "TariffMutations");

            migrationBuilder.DropTable(
                name: "Tables");

            migrationBuilder.DropTable(
                name: "TableCategories");

            migrationBuilder.DropTable(
                name: "SyncLogs");

            migrationBuilder.DropTable(
                name: "StockMovements");

            migrationBuilder.DropTable(
                name: "StaffPatterns");

            migrationBuilder.DropTable(
                name: "Shifts");

            migrationBuilder.DropTable(
                name: "SessionTransfers");

            migrationBuilder.DropTable(
                name: "SessionTariffPeriods");

            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "Reversals");

            migrationBuilder.DropTable(
                name: "Reservations");

            migrationBuilder.DropTable(
                name: "Rentals");

            migrationBuilder.DropTable(
                name: "RecipeItems");

            migrationBuilder.DropTable(
                name: "Receivables");

            migrationBuilder.DropTable(
                name: "Promotions");

            migrationBuilder.DropTable(
                name: "PromotionRedemptions");

            migrationBuilder.DropTable(
                name: "Products");

            migrationBuilder.DropTable(
                name: "ProductCategories");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "OverrideCredentials");

            migrationBuilder.DropTable(
                name: "Outbox");

            // Dropped only after OrderItems, whose foreign key refers to it.
            migrationBuilder.DropTable(
                name: "Orders");

            migrationBuilder.DropTable(
                name: "Meta");

            migrationBuilder.DropTable(
                name: "LoyaltyMovements");

            migrationBuilder.DropTable(
                name: "IpLogs");

            migrationBuilder.DropTable(
                name: "Inbox");

            migrationBuilder.DropTable(
                name: "Games");

            // Dropped only after GameExchangeItems, whose foreign key refers to it.
            migrationBuilder.DropTable(
                name: "GameExchanges");

            migrationBuilder.DropTable(
                name: "Expenses");

            migrationBuilder.DropTable(
                name: "DeviceServices");

            migrationBuilder.DropTable(
                name: "DeviceServiceEvents");

            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "Customers");

            migrationBuilder.DropTable(
                name: "CustomerCampaigns");

            migrationBuilder.DropTable(
                name: "CouponUsages");

            migrationBuilder.DropTable(
                name: "Coupons");

            migrationBuilder.DropTable(
                name: "Consoles");

            migrationBuilder.DropTable(
                name: "ConsoleCommands");

            migrationBuilder.DropTable(
                name: "CashMovements");

            migrationBuilder.DropTable(
                name: "BalanceMovements");

            migrationBuilder.DropTable(
                name: "AgentHeartbeats");

            migrationBuilder.DropTable(
                name: "AgentDevices");

            migrationBuilder.DropTable(
                name: "AgentCommands");

            // The first table created is the last one dropped.
            migrationBuilder.DropTable(
                name: "ActivityLogs");
        }
    }
}

/*
 * Checks the EF Core SQLite context directly against real database files. Migrations must match
 * the model, and entities must survive a save and reload. Outbox rows must get sequence numbers
 * and chain hashes when saved, activity times must be stored as sortable UTC text, and a console
 * may hold only one queued or running command. Each test gets its own temporary directory, removed
 * in Dispose. Tests reopen the file with a fresh context so assertions read what was stored, not
 * tracked objects.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Data.Tests;

public sealed class EdgeDbContextTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test has its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("edge-data-").FullName;

    /// <summary>
    /// Pooling=False keeps any pooled connection from holding a file open when Dispose deletes the
    /// directory.
    /// </summary>
    private string Cs(string name) => $"Data Source={Path.Combine(_dir, name)};Pooling=False";

    private EdgeDbContext Open(string name = "edge.db") =>
        new(new DbContextOptionsBuilder<EdgeDbContext>().UseSqlite(Cs(name)).Options);

    private EdgeDbContext Migrated()
    {
        var db = Open();
        db.Database.Migrate();
        return db;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Returns one line per column and per IX_ index, sorted ordinally, so two databases compare
    /// equal regardless of creation order.
    /// </summary>
    private static List<string> Schema(EdgeDbContext db)
    {
        var rows = new List<string>();
        var conn = db.Database.GetDbConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Columns (name, type, not-null, key) and indexes (columns, unique, filter) of every EF table.
        cmd.CommandText = """
            SELECT m.name || '.' || c.name || ' ' || c.type || ' ' || c."notnull" || ' ' || c.pk
            FROM sqlite_master m JOIN pragma_table_info(m.name) c
            WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%' AND substr(m.name, 1, 4) <> '__EF'
            UNION ALL
            SELECT m.tbl_name || ' ' || i."unique" || ' ' || (SELECT group_concat(name) FROM pragma_index_info(i.name))
                || ' ' || coalesce(substr(m.sql, instr(m.sql, 'WHERE')), '')
            FROM sqlite_master m JOIN pragma_index_list(m.tbl_name) i ON i.name = m.name
            WHERE m.type = 'index' AND m.name LIKE 'IX_%'
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(reader.GetString(0));
        rows.Sort(StringComparer.Ordinal);
        return rows;
    }

    [Fact]
    public void Migrations_on_a_new_file_build_the_mapped_schema()
    {
        // This file is migrated through the registered services rather than through Open.
        var services = new ServiceCollection().AddEdgeData(Cs("edge.db")).BuildServiceProvider();
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
        db.Database.Migrate();

        // There must be no pending migrations and no model changes since the last migration.
        Assert.Empty(db.Database.GetPendingMigrations());
        Assert.False(db.Database.HasPendingModelChanges());
        using var created = Open("created.db");
        // A second file built straight from the model with EnsureCreated is the reference the
        // migrated schema must equal.
        created.Database.EnsureCreated();
        var schema = Schema(db);
        // TypeLabel is a nullable TEXT column and not part of the key.
        Assert.Contains("Tables.TypeLabel TEXT 0 0", schema);
        Assert.Equal(Schema(created), schema);
    }

    [Fact]
    public async Task Session_with_orders_and_payments_round_trips()
    {
        await using (var db = Migrated())
        {
            var session = new LocalSession { TableId = 3, TariffId = 1, StartedAt = DateTimeOffset.UtcNow, Status = SessionState.Paused, PausedIntervalsJson = "[]" };
            db.Sessions.Add(session);
            await db.SaveChangesAsync();
            db.Orders.Add(new LocalOrder { SessionId = session.Id, TableId = 3, Status = "open", Total = 45m,
                Items = { new LocalOrderItem { Name = "Çay", Quantity = 3, UnitPrice = 15m, KitchenStatus = "new" } } });
            db.Payments.Add(new LocalPayment { SessionId = session.Id, Amount = 45.50m, Method = "cash", Type = "final", TakenAt = DateTimeOffset.UtcNow, SyncStatus = SyncStatus.Synced });
            await db.SaveChangesAsync();
        }

        // A fresh context, so values are read from the file rather than from tracked entities.
        await using var read = Open();
        var s = await read.Sessions.SingleAsync();
        var order = await read.Orders.Include(o => o.Items).SingleAsync(o => o.SessionId == s.Id);
        var payment = await read.Payments.SingleAsync(p => p.SessionId == s.Id);
        Assert.Equal(SessionState.Paused, s.Status);
        // Three items at 15 each sum to the stored order total of 45.
        Assert.Equal(45m, order.Items.Sum(i => i.Quantity * i.UnitPrice));
        Assert.Equal((45.50m, SyncStatus.Synced), (payment.Amount, payment.SyncStatus));
        // Each entity gets its own LocalUuid.
        Assert.NotEqual(order.LocalUuid, payment.LocalUuid);
    }

    [Fact]
    public async Task Outbox_rows_are_chained_at_save_and_a_discarded_row_takes_no_seq()
    {
        OutboxEvent Row(string key) => new() { IdempotencyKey = key, EventType = "session.closed", PayloadJson = "{\"k\":\"" + key + "\"}", CreatedAt = DateTimeOffset.UtcNow };
        await using (var db = Migrated())
        {
            db.AddChained(Row("a"));
            var dropped = Row("dropped");
            db.AddChained(dropped);
            // The row is detached before saving, so it takes no seq, and a and b get 1 and 2.
            db.Entry(dropped).State = EntityState.Detached;
            db.AddChained(Row("b"));
            await db.SaveChangesAsync();
        }
        await using (var db = Open())
        {
            // A new context continues the numbering from the stored rows, giving c seq 3.
            db.AddChained(Row("c"));
            db.SaveChanges();
            // A duplicate key fails the whole save; the row stays unchained for nothing.
            db.AddChained(Row("c"));
            Assert.Throws<DbUpdateException>(() => db.SaveChanges());
        }

        await using var read = Open();
        var rows = await read.Outbox.OrderBy(o => o.Seq).ToListAsync();
        Assert.Equal(new long[] { 1, 2, 3 }, rows.Select(r => r.Seq));
        Assert.Equal(new[] { "a", "b", "c" }, rows.Select(r => r.IdempotencyKey));
        string? prev = null;
        foreach (var r in rows)
        {
            // Each hash is computed from the previous row's hash (null for the first row), the
            // seq, the key, the event type and the payload.
            Assert.Equal(OutboxChain.ComputeHash(prev, r.Seq, r.IdempotencyKey, r.EventType, r.PayloadJson), r.ChainHash);
            prev = r.ChainHash;
        }
    }

    [Fact]
    public async Task Activity_log_time_is_stored_as_utc_text_that_sorts_by_instant()
    {
        var early = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.FromHours(3));  // 06:00Z
        var late = new DateTimeOffset(2026, 3, 1, 7, 30, 0, TimeSpan.Zero);          // 07:30Z
        await using (var db = Migrated())
        {
            db.ActivityLogs.AddRange(
                new LocalActivityLog { Action = "late", Description = "", CreatedAt = late },
                new LocalActivityLog { Action = "early", Description = "", CreatedAt = early });
            await db.SaveChangesAsync();
        }

        await using var read = Open();
        // The +03:00 time is stored as its UTC equivalent in text form.
        var raw = await read.Database.SqlQueryRaw<string>("SELECT CreatedAt AS Value FROM ActivityLogs WHERE Action = 'early'").SingleAsync();
        Assert.Equal("2026-03-01 06:00:00+00:00", raw);
        // Sorting on that text gives instant order: 06:00Z comes before 07:30Z, even though the
        // early row's local clock reads 09:00.
        var ordered = await read.ActivityLogs.OrderBy(a => a.CreatedAt).ToListAsync();
        Assert.Equal(new[] { "early", "late" }, ordered.Select(a => a.Action));
        // DateTimeOffset equality compares instants, so the value read back in UTC still equals
        // the +03:00 original.
        Assert.Equal(early, ordered[0].CreatedAt);
    }

    [Fact]
    public async Task A_console_holds_one_queued_or_running_command()
    {
        await using var db = Migrated();
        LocalConsoleCommand Cmd(string key, ConsoleCommandState state) => new() { ConsoleDeviceId = 7, IdempotencyKey = key, CorrelationId = key, State = state };
        db.ConsoleCommands.Add(Cmd("a", ConsoleCommandState.Running));
        await db.SaveChangesAsync();
        db.ConsoleCommands.Add(Cmd("b", ConsoleCommandState.Queued));
        // A queued command beside a running one for the same console is rejected by the database.
        await Assert.ThrowsAsync<DbUpdateException>(() => db.SaveChangesAsync());
        // Clearing the tracker drops the rejected add, so the next save doesn't try it again.
        db.ChangeTracker.Clear();

        var first = await db.ConsoleCommands.SingleAsync();
        // Once the first command has succeeded, a new queued one for the same console is accepted.
        first.State = ConsoleCommandState.Succeeded;
        db.ConsoleCommands.Add(Cmd("c", ConsoleCommandState.Queued));
        await db.SaveChangesAsync();
        Assert.Equal(2, await db.ConsoleCommands.CountAsync());
    }
}

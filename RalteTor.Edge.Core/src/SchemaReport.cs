namespace RalteTor.Edge.Core;

using Microsoft.Data.Sqlite;

/// <summary>
/// İşletim aracı: <c>--schema-report &lt;veritabani-yolu&gt;</c> — servisi BAŞLATMADAN
/// (migrate/seed/ağ açmadan) bir kasa DB'sinin uygulanmış migration sayısını ve son
/// migration adını sunar.
/// <para>
/// <b>Çıktı sözleşmesi:</b>
/// <c>MIGRATIONS=&lt;int&gt;</c> ve <c>LAST=&lt;son-id | boş&gt;</c>, çıkış kodu 0. Salt okunur
/// açar; hiçbir şeyi değiştirmez (aç → ölç → kapat).
/// </para>
/// Hata çıkış kodları: 2 = yol verilmedi / SQLite hatası, 3 = dosya yok.
/// </summary>
public static class SchemaReport
{
    /// <summary>Aracı başlatan bayrak (ilk argüman olarak).</summary>
    public const string Flag = "--schema-report";

    /// <summary>
    /// Only the first argument is checked, so the flag must come first; matching ignores case, so
    /// "--SCHEMA-REPORT" also triggers the report.
    /// </summary>
    public static bool IsRequested(string[] args)
        => args.Length > 0 && string.Equals(args[0], Flag, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Raporu yazar; çıkış kodu: 0 normal (tablo yoksa da), 2 = yol verilmedi / SQLite hatası, 3 = dosya yok.
    /// <paramref name="args">[0] bayrak, [1] veritabanı yolu.</paramref>
    /// </summary>
    public static int Run(string[] args, TextWriter output)
    {
        // A missing or blank path gives exit code 2, the same code as a SQLite failure, so callers
        // cannot tell the two apart by the code alone.
        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            output.WriteLine("ERROR=veritabani yolu verilmedi");
            return 2;
        }

        var dbPath = args[1];
        // Checked before opening because a read-only open cannot create the file; a missing file
        // is reported as code 3.
        if (!File.Exists(dbPath))
        {
            output.WriteLine("ERROR=veritabani yok");
            return 3;
        }

        try
        {
            // Pooling is off so that disposing the connection releases the file handle at once and
            // no pooled handle outlives the report.
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly, // yazmaz — asla
                Pooling = false,
            };
            using var connection = new SqliteConnection(csb.ToString());
            connection.Open();

            using var tableCmd = connection.CreateCommand();
            // Looking in sqlite_master first keeps a database with no migrations table from
            // raising an error on the history query below.
            tableCmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsHistory'";
            var tableCount = Convert.ToInt64(tableCmd.ExecuteScalar());

            if (tableCount == 0)
            {
                // Migration tablosu olmayan DB — rapor boş sayılır, çıkış 0
                output.WriteLine("MIGRATIONS=0");
                output.WriteLine("LAST=");
                return 0;
            }

            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM \"__EFMigrationsHistory\"";
            var count = Convert.ToInt64(cmd.ExecuteScalar());

            using var cmdLast = connection.CreateCommand();
            // Ordering by the id text gives the latest migration only while ids begin with a
            // sortable timestamp, as EF Core's generated ids do.
            cmdLast.CommandText = "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\" ORDER BY \"MigrationId\" DESC LIMIT 1";
            // With an empty history table the scalar is null, so the line below prints "LAST="
            // with nothing after it.
            var last = cmdLast.ExecuteScalar() as string;

            output.WriteLine($"MIGRATIONS={count}");
            output.WriteLine($"LAST={last}");
            return 0;
        }
        catch (SqliteException ex)
        {
            // Only SqliteException is caught; other failures, such as an IO error while writing
            // the output, propagate to the caller.
            output.WriteLine("ERROR=" + ex.Message);
            return 2;
        }
    }
}

using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace RalteTor.Edge.Core;

/// <summary>Yedek ayarları: canlı DB yolu, yedek dizini ve saklanacak yedek sayısı.</summary>
public sealed record BackupOptions(string LiveDbPath, string BackupDir, int Keep);

/// <summary>Bir backup dosyasının özeti — liste uçları/özet alanları için.</summary>
public sealed record BackupInfo(
    string FileName,
    string FullPath,
    long SizeBytes,
    DateTimeOffset CreatedAtUtc,
    bool IntegrityOk,
    string Sha256);

/// <summary>SQLite veritabanı için yedek alma, listeleme, doğrulama, budama ve geri yükleme.
/// Tüm metotlar senkrondur.</summary>
public sealed class BackupService
{
    private readonly BackupOptions _options;

    private const string FilePrefix = "raltetor-edge-";

    public BackupService(BackupOptions options)
    {
        _options = options;
    }

    /// <summary>Canlı DB'nin SQLite online backup API'si ile tutarlı kopyası. Kopya önce .tmp
    /// dosyasına yazılır, bütünlüğü doğrulanır, yerine taşınır, yanına .sha256 yazılır ve eski
    /// yedekler budanır.</summary>
    public BackupInfo CreateBackup(string reason = "manual")
    {
        if (!File.Exists(_options.LiveDbPath))
        {
            throw new FileNotFoundException("Canlı veritabanı bulunamadı: " + _options.LiveDbPath);
        }

        Directory.CreateDirectory(_options.BackupDir);
        var now = DateTimeOffset.UtcNow;
        // UTC timestamp with second precision, e.g. raltetor-edge-20240105-031500Z.db, so ordinal
        // name order equals time order; two backups in the same second share a name and the later
        // one replaces the earlier.
        var fileName = $"{FilePrefix}{now:yyyyMMdd-HHmmss}Z.db";
        var finalPath = Path.Combine(_options.BackupDir, fileName);
        var tempPath = finalPath + ".tmp";
        // A leftover temp file from an interrupted run is removed so the backup writes into a
        // fresh file.
        if (File.Exists(tempPath))
        {
            File.Delete(tempPath);
        }

        using (var source = new SqliteConnection("Data Source=" + _options.LiveDbPath + ";Mode=ReadOnly"))
        using (var destination = new SqliteConnection("Data Source=" + tempPath))
        {
            source.Open();
            destination.Open();
            // SQLite'ın online backup API'si; kopya son adıyla ancak doğrulandıktan sonra görünür.
            source.BackupDatabase(destination);
        }

        // Pooled connections would keep the temp file open, which can block the integrity check,
        // the move or deletion.
        SqliteConnection.ClearAllPools();

        if (!VerifyIntegrity(tempPath))
        {
            File.Delete(tempPath);
            throw new InvalidOperationException("Backup bütünlük kontrolünü geçemedi (PRAGMA integrity_check).");
        }

        // File.Move does not overwrite, so an existing backup with the same second-precision name
        // is removed first.
        if (File.Exists(finalPath))
        {
            File.Delete(finalPath);
        }

        File.Move(tempPath, finalPath);
        var sha256 = Sha256File(finalPath);
        File.WriteAllText(finalPath + ".sha256", sha256);
        // Pruning runs after the new file is in place, so it counts toward Keep and is the newest
        // by name.
        Prune();

        return new BackupInfo(
            fileName,
            finalPath,
            new FileInfo(finalPath).Length,
            now,
            IntegrityOk: true,
            sha256);
    }

    /// <summary>Yedekleri en yeniden eskiye listeler. Bozuk backup'lar atlanmaz
    /// (IntegrityOk=false olarak işaretli listeye girer).</summary>
    public IReadOnlyList<BackupInfo> ListBackups()
    {
        if (!Directory.Exists(_options.BackupDir))
        {
            return Array.Empty<BackupInfo>();
        }

        // The order is by file name while CreatedAtUtc here comes from the last write time, which
        // can differ from the name.
        return Directory.EnumerateFiles(_options.BackupDir, FilePrefix + "*.db")
            .Select(p => new FileInfo(p))
            .OrderByDescending(f => f.Name)
            .Select(f => new BackupInfo(
                f.Name,
                f.FullName,
                f.Length,
                new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero),
                VerifyIntegrity(f.FullName),
                ReadSidecar(f.FullName)))
            .ToList();
    }

    public bool VerifyBackup(string backupPath)
    {
        if (!VerifyIntegrity(backupPath))
        {
            return false;
        }

        // Bütünlük sağlıklıysa bile .sha256 uyuşmuyorsa bozuk kopya; sidecar yoksa yalnızca
        // PRAGMA integrity_check sonucuna bakılır.
        var shaPath = backupPath + ".sha256";
        if (File.Exists(shaPath))
        {
            var expected = File.ReadAllText(shaPath).Trim();
            // Comparison ignores case because the sidecar is upper-case hex from
            // Convert.ToHexString but may be edited by hand.
            if (!string.Equals(expected, Sha256File(backupPath), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Yedeği hedef veritabanının üzerine geri yükler: backup VerifyBackup'tan
    /// geçmezse yüklenmez; SQLite bağlantı havuzu boşaltılır, hedefin -wal/-shm dosyaları
    /// silinir ve yedek üzerine kopyalanır.</summary>
    public void Restore(string backupPath, string targetPath)
    {
        if (!File.Exists(backupPath))
        {
            throw new FileNotFoundException("Backup bulunamadı: " + backupPath);
        }

        if (!VerifyBackup(backupPath))
        {
            throw new InvalidOperationException("Bozuk/eksik backup geri yüklenemez.");
        }

        // Releasing pooled connections first lets the target and its -wal/-shm files be deleted
        // and overwritten.
        SqliteConnection.ClearAllPools();
        // Stale WAL and shared-memory files would otherwise be applied on top of the restored
        // database.
        foreach (var ext in new[] { "-wal", "-shm" })
        {
            var sidecar = targetPath + ext;
            if (File.Exists(sidecar))
            {
                File.Delete(sidecar);
            }
        }

        File.Copy(backupPath, targetPath, overwrite: true);
    }

    // Keep > 0 şart — 0 = hepsini sil anlamına gelmez (aksi hâlde az önce yazılan de silinirdi).
    public void Prune()
    {
        if (_options.Keep <= 0 || !Directory.Exists(_options.BackupDir))
        {
            return;
        }

        var ordered = Directory.EnumerateFiles(_options.BackupDir, FilePrefix + "*.db")
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .ToList();
        // Entries beyond the newest Keep names are deleted with their .sha256 sidecars; with Keep
        // 5 and 7 files the two oldest go.
        foreach (var stale in ordered.Skip(_options.Keep))
        {
            File.Delete(stale);
            var sidecar = stale + ".sha256";
            if (File.Exists(sidecar))
            {
                File.Delete(sidecar);
            }
        }
    }

    public static bool VerifyIntegrity(string dbPath)
    {
        // A missing or zero-length file counts as failed; opening an empty path with SQLite could
        // otherwise succeed.
        if (!File.Exists(dbPath) || new FileInfo(dbPath).Length == 0)
        {
            return false;
        }

        try
        {
            using var conn = new SqliteConnection("Data Source=" + dbPath + ";Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check;";
            var result = cmd.ExecuteScalar() as string;
            // integrity_check returns the single row "ok" only when no problems are found; any
            // other text means damage.
            return string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs even after failures so the checked file is not left held open by the connection
            // pool.
            SqliteConnection.ClearAllPools();
        }
    }

    private static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    private static string ReadSidecar(string dbPath)
    {
        var shaPath = dbPath + ".sha256";
        // No sidecar gives an empty hash in the listing rather than an error.
        return File.Exists(shaPath) ? File.ReadAllText(shaPath).Trim() : "";
    }
}

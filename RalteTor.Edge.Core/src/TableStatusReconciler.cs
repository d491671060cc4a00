namespace RalteTor.Edge.Core;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

/// <summary>Uzlaştırmanın hesabı: boşaltılan ve dolu işaretlenen masa sayısı.</summary>
public sealed record TableStatusReconcileResult(int Freed, int Occupied)
{
    /// <summary>Hiçbir masa değişmediyse false.</summary>
    public bool Changed => Freed + Occupied > 0;
}

/// <summary>
/// Masa durumlarını oturum gerçeğine uzlaştırır.
///
/// - Oturumu Open/Paused olan ama "available" görünen masa dolu (occupied) işaretlenir.
/// - Açık oturumu olmayan ama "occupied" görünen masa boşa (available) alınır.
/// </summary>
public static class TableStatusReconciler
{
    public const string Occupied = "occupied";

    public const string Available = "available";

    private const string ReconciledLogTemplate = "Masa durumu uzlaştırıldı: {Freed} masa boşa alındı, {Occupied} masa dolu işaretlendi.";

    private const string ReconcileFailedLogTemplate = "Masa durumu uzlaştırılamadı ({ErrorType}); açılış ve çekim devam ediyor.";

    /// <summary>Durum "occupied" mi (büyük/küçük harf duyarsız).</summary>
    public static bool IsOccupied(string? status) =>
        string.Equals(status, Occupied, StringComparison.OrdinalIgnoreCase);

    /// <summary>Durum "available" mi (büyük/küçük harf duyarsız).</summary>
    public static bool IsAvailable(string? status) =>
        string.Equals(status, Available, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Açık oturumu kalmamış masa için yazılacak durum.
    ///
    /// Bulut durumu dolu değilse bulut durumu (yoksa "available") kullanılır. Bulut dolu diyorsa
    /// yerel durum dolu değil ve boş değilse yerel durum, aksi halde "available" döner.
    /// </summary>
    public static string StatusForIdleTable(string? cloudStatus, string? localStatus)
    {
        // An idle table keeps the cloud status unless that status claims occupancy; a null cloud
        // status becomes "available".
        if (!IsOccupied(cloudStatus))
            return cloudStatus ?? Available;

        // For example, cloud "occupied" with local "reserved" returns "reserved", while local
        // "occupied" or blank returns "available".
        return !IsOccupied(localStatus) && !string.IsNullOrWhiteSpace(localStatus)
            ? localStatus!
            : Available;
    }

    /// <summary>
    /// <see cref="ReconcileAsync"/>'in hataları yutan kabuğu: iptal dışındaki bir hata loglanır
    /// ve false döner; başarıda true döner.
    /// </summary>
    public static async Task<bool> TryReconcileAsync(EdgeDbContext db, ILogger? logger, CancellationToken ct)
    {
        try
        {
            await ReconcileAsync(db, logger, ct);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // İstemci iptali yutulmaz.
            throw;
        }
        catch (Exception ex)
        {
            // Uzlaştırma hatası açılış/çekim akışını durdurmaz.
            if (logger is not null)
                logger.LogWarning(ReconcileFailedLogTemplate, ex.GetType().Name);
            else
                Serilog.Log.Warning(ReconcileFailedLogTemplate, ex.GetType().Name);
            return false;
        }
    }

    public static async Task<TableStatusReconcileResult> ReconcileAsync(EdgeDbContext db, ILogger? logger, CancellationToken ct)
    {
        // Paused sessions count as open, so a paused table stays or becomes occupied.
        var openTableIds = await db.Sessions
            .Where(s => s.Status == SessionState.Open || s.Status == SessionState.Paused)
            .Select(s => s.TableId)
            .Distinct()
            .ToListAsync(ct);
        var tablesWithOpenSession = openTableIds.ToHashSet();

        var freed = 0;
        var occupied = 0;
        // All tables are loaded with tracking, so the status changes below are saved by
        // SaveChangesAsync.
        var tables = await db.Tables.ToListAsync(ct);
        foreach (var table in tables)
        {
            // Tables with any status other than occupied or available, such as reserved, are never
            // changed by either branch.
            if (!tablesWithOpenSession.Contains(table.Id) && IsOccupied(table.Status))
            {
                table.Status = Available;
                freed++;
            }
            else if (tablesWithOpenSession.Contains(table.Id) && IsAvailable(table.Status))
            {
                // Oturumu açık masa boşa düştüyse dolu olarak işaretlenir.
                table.Status = Occupied;
                occupied++;
            }
        }

        var result = new TableStatusReconcileResult(freed, occupied);
        // When nothing changed, no save happens and nothing is logged.
        if (!result.Changed)
            return result;

        // If the save fails, the exception propagates before the success log is written.
        await db.SaveChangesAsync(ct);

        if (logger is not null)
            logger.LogInformation(ReconciledLogTemplate, freed, occupied);
        else
            Serilog.Log.Information(ReconciledLogTemplate, freed, occupied);

        return result;
    }
}

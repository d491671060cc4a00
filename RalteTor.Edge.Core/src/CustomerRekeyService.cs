using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>CustomerRekeyService — müşterinin negatif-id'li yerel kaydını cloud'un verdiği pozitif id'ye
/// tek transaction içinde yeniden anahtarlar. Tablolardaki yabancı anahtarlar ve row'un kendi Id'si pozitif
/// id'ye çekilir; pozitif id'li kayıt yerelde zaten varsa Balance/PortalCode/QrTokenHash gibi alanlar
/// o kopyadan alınır.</summary>
public sealed class CustomerRekeyService
{
     private readonly EdgeDbContext db;

     public CustomerRekeyService(EdgeDbContext db) => this.db = db;

     /// <summary>
     /// Negative ids mark customers created offline; a positive cloudId is the server's permanent
     /// key. Anything else is a no-op, as is a missing local row, so repeat calls after success do
     /// nothing.
     /// </summary>
     public async Task RekeyAsync(long localNegativeId, long cloudId, CancellationToken ct)
     {
          if (cloudId <= 0 || localNegativeId >= 0)
               return;
          var localMatch = await this.db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == localNegativeId, ct);
          if (localMatch is null)
               return;

          var tx = await this.db.Database.BeginTransactionAsync(ct);
          try
          {
               // Read inside the transaction so the copied balance and credentials match the row
               // deleted below.
               var cloudMatch = await this.db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == cloudId, ct);
               if (cloudMatch is not null)
               {
                    // Pozitif id'li kayıt yerelde zaten var: onun bakiye/credential alanlarını yerel kayda kopyalayıp
                    // o satırı siliyoruz; referanslar (session/payment/movement FK'ları) yine pozitif id'ye çekilecek.
                    await this.db.Database.ExecuteSqlInterpolatedAsync(
                         $@"UPDATE Customers SET Balance = {cloudMatch.Balance}, LoyaltyPoints = {cloudMatch.LoyaltyPoints},
       BonusMinutes = {cloudMatch.BonusMinutes}, PortalCode = {cloudMatch.PortalCode},
       QrTokenHash = {cloudMatch.QrTokenHash}, LoyaltyTierName = {cloudMatch.LoyaltyTierName}
WHERE Id = {localNegativeId}", ct);
                    // The positive-id row must be gone before the local row takes its Id, or the
                    // final Id update would collide on the primary key.
                    await this.db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM Customers WHERE Id = {cloudId}", ct);
               }

               // Child rows move before the parent Id changes, so no reference ever points at an
               // Id with no customer row.
               await this.db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE Sessions SET CustomerId = {cloudId} WHERE CustomerId = {localNegativeId}", ct);
               await this.db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE Payments SET CustomerId = {cloudId} WHERE CustomerId = {localNegativeId}", ct);
               await this.db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE BalanceMovements SET CustomerId = {cloudId} WHERE CustomerId = {localNegativeId}", ct);
               await this.db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE LoyaltyMovements SET CustomerId = {cloudId} WHERE CustomerId = {localNegativeId}", ct);
               await this.db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE CouponUsages SET CustomerId = {cloudId} WHERE CustomerId = {localNegativeId}", ct);
               await this.db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE PromotionRedemptions SET CustomerId = {cloudId} WHERE CustomerId = {localNegativeId}", ct);
               // En son asil kaydi da pozitif id'ye cekiyoruz ve senkronize olarak isaretliyoruz.
               await this.db.Database.ExecuteSqlInterpolatedAsync(
                    $"UPDATE Customers SET Id = {cloudId}, SyncStatus = {1}, SyncedAt = {DateTimeOffset.UtcNow} WHERE Id = {localNegativeId}", ct);

               await tx.CommitAsync(ct);
               // Raw SQL bypasses the change tracker; clearing drops any entity still tracked
               // under the old negative Id.
               this.db.ChangeTracker.Clear();
          }
          finally
          {
               // Disposing without a commit rolls back, so a failure or cancellation leaves every
               // table on the negative id.
               await tx.DisposeAsync();
          }
     }
}

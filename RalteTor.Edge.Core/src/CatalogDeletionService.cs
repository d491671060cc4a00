/*
 * Soft-deletes products, categories, promotions and customer campaigns through one shared
 * pipeline. Each public method hands DeleteAsync a loader that finds the row, applies its refusal
 * rules, gives it a public id if it lacks one and marks it inactive. DeleteAsync checks approval
 * first, then runs the loader, queues the deletion event through the same context, optionally logs
 * activity, and saves once at the end.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Removes catalog entries the EDGE outbox way — soft-delete plus a queued <c>…deleted</c> event; rows without a code get one from
/// <see cref="ProductEditorService.NewPublicId"/> before the event is written.</summary>
public sealed class CatalogDeletionService(EdgeDbContext db, OverrideService ov, ActivityLogService? activity = null)
{
    /// <summary>A product that is still an ingredient of another product's recipe cannot go — the operator removes it from the recipe first.</summary>
    public Task<object> DeleteProductAsync(long id, string? managerPin, string? reason, CancellationToken ct, bool actorHoldsPermission = false) => DeleteAsync(
        id, managerPin, reason, actorHoldsPermission, ct, "ürün", "catalog.product.deleted", async token =>
        {
            // FindAsync returns a tracked row, so the flag changes below are persisted by the
            // final save; a missing id throws before any event is queued.
            var row = await db.Products.FindAsync([id], token) ?? throw new InvalidOperationException("Ürün bulunamadı.");
            // Any recipe line pointing at this product blocks deletion, whatever the state of the
            // product that owns the recipe.
            if (await db.RecipeItems.AnyAsync(x => x.ComponentProductId == id, token))
                throw new InvalidOperationException("Bu ürün başka bir ürünün reçetesinde kullanılıyor — önce reçeteden çıkarın.");
            // An existing public id is kept, so the event refers to the same identity as earlier
            // events; only rows without one get a new id.
            row.PublicId ??= ProductEditorService.NewPublicId();
            row.IsActive = false;
            // The public id and name feed the outbox event and the activity log text in
            // DeleteAsync.
            return (row.PublicId, row.Name);
        });

    /// <summary>A group with active products refuses — the operator moves (or deletes) the products first.</summary>
    public Task<object> DeleteCategoryAsync(long id, string? managerPin, string? reason, CancellationToken ct, bool actorHoldsPermission = false) => DeleteAsync(
        id, managerPin, reason, actorHoldsPermission, ct, "ürün grubu", "catalog.category.deleted", async token =>
        {
            var row = await db.ProductCategories.FindAsync([id], token) ?? throw new InvalidOperationException("Ürün grubu bulunamadı.");
            // Only active products block; a category holding only inactive products can still be
            // deleted.
            if (await db.Products.AnyAsync(p => p.CategoryId == id && p.IsActive, token))
                throw new InvalidOperationException("Grupta aktif ürün var — önce ürünleri taşıyın ya da silin.");
            row.PublicId ??= ProductEditorService.NewPublicId();
            row.IsActive = false;
            return (row.PublicId, row.Name);
        });

    /// <summary>Soft-deletes a promotion.</summary>
    public Task<object> DeletePromotionAsync(long id, string? managerPin, string? reason, CancellationToken ct, bool actorHoldsPermission = false) => DeleteAsync(
        id, managerPin, reason, actorHoldsPermission, ct, "promosyon", "promotion.deleted", async token =>
        {
            var row = await db.Promotions.FindAsync([id], token) ?? throw new InvalidOperationException("Promosyon bulunamadı.");
            row.PublicId ??= ProductEditorService.NewPublicId();
            row.IsActive = false;
            return (row.PublicId, row.Name);
        });

    /// <summary>Soft-deletes a customer campaign.</summary>
    public Task<object> DeleteCustomerCampaignAsync(long id, string? managerPin, string? reason, CancellationToken ct, bool actorHoldsPermission = false) => DeleteAsync(
        id, managerPin, reason, actorHoldsPermission, ct, "müşteri kampanyası", "customercampaign.deleted", async token =>
        {
            var row = await db.CustomerCampaigns.FindAsync([id], token) ?? throw new InvalidOperationException("Kampanya bulunamadı.");
            row.PublicId ??= ProductEditorService.NewPublicId();
            row.IsActive = false;
            return (row.PublicId, row.Name);
        });

    /// <summary>
    /// The label is inserted into the error and log messages, and the event type names the queued
    /// outbox event.
    /// </summary>
    private async Task<object> DeleteAsync(long id, string? managerPin, string? reason, bool actorHoldsPermission, CancellationToken ct, string label, string eventType,
        Func<CancellationToken, Task<(string publicId, string name)>> load)
    {
        // When the approval policy waives the PIN, the manager check below is skipped entirely.
        var approverPinWaived = await ApprovalPolicyStore.WaivesAsync(db, ApprovalAction.CatalogDelete, actorHoldsPermission, managerPin, ct);
        if (!approverPinWaived)
        {
            // The PIN is verified, then rejected if it amounts to self-approval; it must also
            // grant the catalog.manage elevation.
            var verdict = ov.RejectSelfApproval(await ov.VerifyAsync(managerPin, ct));
            if (!verdict.Ok || !verdict.CanElevate("catalog.manage"))
                throw new InvalidOperationException($"Kasadan {label} silmek için katalog yetkili yönetici PIN'i gerekli.");
        }

        // The loader runs only after approval passes, so a refused request never touches the row.
        var (publicId, name) = await load(ct);
        // A blank reason becomes null; for example, "  expired " becomes "expired".
        string? note = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        // The event payload carries the local row id alongside the public id that identifies the
        // row.
        OutboxWriter.Enqueue(db, publicId, eventType, new { Id = id, PublicId = publicId, Reason = note, DeletedAt = DateTimeOffset.UtcNow.ToString("O") });
        // Logging is optional because the activity service may not be supplied; the log records
        // whether the PIN was waived.
        if (activity is not null)
            await activity.LogAsync("catalog.deleted", $"{name} {label} kasadan silindi{(note is null ? string.Empty : " — gerekçe: " + note)}"
                                                        + (approverPinWaived ? " [onaylayan PIN'i sorulmadı — işletme ayarı]" : string.Empty),
                via: approverPinWaived ? "permission" : "password", entityType: "catalog", entityId: id, ct: ct);
        // Only this call saves, and no save happens if any earlier step throws.
        await db.SaveChangesAsync(ct);
        return new { Ok = true, PublicId = publicId };
    }
}

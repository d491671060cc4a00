/*
 * Maps one GET endpoint that reports the edge node's diagnostic state as a single JSON object. The
 * handler takes in-memory flags from injected monitors (reset fence, cloud auth, remote session,
 * station tickets) and adds counts and settings read from the local database and config metadata.
 * All database reads await one at a time on the same injected context.
 */
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public static class StatusEndpoints
{
    public static IEndpointRouteBuilder MapStatusEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group sits under /api/local and inherits the group's
        // RequireLocalhost restriction.
        var group = app.MapGroup("/api/local").RequireLocalhost();

// Status
        group.MapGet("/status", async (DataResetFenceMonitor fence, CloudAuthMonitor cloudAuth, RemoteSessionStore remote, EdgeDbContext db, CancellationToken ct, ConfigSyncService config, StationTicketQueue stationTickets) =>
        {
            // The awaits run in sequence because one EF Core DbContext cannot run queries
            // concurrently. A pending outbox row is neither synced nor skipped, and a skipped row
            // is skipped but unsynced, so a synced row counts in neither. lastSyncError comes from
            // the pending row with the highest Id that has an error. The approval policy is read
            // twice, once for each field.
            return Results.Ok(new
            {
                fence.IsBlocked,
                fence.BlockedSince,
                fence.Reason,
                cloudAuthInvalid = cloudAuth.IsAuthInvalid,
                cloudAuthWarning = cloudAuth.CurrentWarning,
                online = remote.Online,
                tables = await db.Tables.CountAsync(ct),
                snapshotOverrideCredentials = await db.OverrideCredentials.CountAsync(c => c.PinHash != "", ct),
                snapshotTariffs = await db.Tariffs.CountAsync(ct),
                snapshotProducts = await db.Products.CountAsync(ct),
                snapshotCustomers = await db.Customers.CountAsync(c => c.DeletedAt == null, ct),
                activeSessions = await db.Sessions.CountAsync(s => s.Status == SessionState.Active || s.Status == SessionState.Paused, ct),
                pendingOutbox = await db.Outbox.CountAsync(o => o.SyncedAt == null && o.SkippedAt == null, ct),
                skippedOutbox = await db.Outbox.CountAsync(o => o.SkippedAt != null && o.SyncedAt == null, ct),
                lastSyncError = await db.Outbox
                    .Where(o => o.SyncedAt == null && o.SkippedAt == null && o.LastError != null)
                    .OrderByDescending(o => o.Id)
                    .Select(o => o.LastError)
                    .FirstOrDefaultAsync(ct),
                configEtag = await config.GetMetaAsync("config.etag", ct),
                configLastPullAt = await config.GetMetaAsync("config.lastPullAt", ct),
                tenantName = await config.GetMetaAsync("cloud.tenantName", ct),
                whiteLabel = await config.IsWhiteLabelEnabledAsync(ct),
                latestStationFailureId = stationTickets.LatestFailureId,
                pinMaxDigits = StaffPinLengths.MaxDigits((await ApprovalPolicyStore.ReadAsync(db, ct)).PinLength),
                approvalPromptsEnabled = (await ApprovalPolicyStore.ReadAsync(db, ct)).ApprovalPromptsEnabled,
                modulesSignature = (await SettingsService.ModuleSwitchesAsync(db, ct)).ToStored()
            });
        })
.WithTags("Diagnostics")
            .WithName("Status");

        // Returns the original builder rather than the group, so callers can keep chaining on the
        // root.
        return app;
    }
}

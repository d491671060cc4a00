/*
 * Adds minutes to an active or paused session, turning an open-ended session into a planned one,
 * and resumes a session that is paused with an auto-pause end time set. Each extension queues a
 * "session.extended" event, and a resume also queues "session.resumed" and writes a log entry. An
 * active session with time left gets an unlock sent to its station, then the changes are saved and
 * returned as a view with any upcoming reservation note.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
public async Task<SessionView> ExtendAsync(long id, int minutes, CancellationToken ct = default)
    {
        var s = await RequireAsync(id, ct);
        if (s.Status is not (SessionState.Active or SessionState.Paused))
            throw new InvalidOperationException("Kapanmış/aktarılmış oturuma süre eklenemez.");
        if (minutes <= 0)
            throw new InvalidOperationException("Eklenecek süre en az 1 dakika olmalı.");

        // An open-ended session's plan starts from the minutes already run: for example, 40
        // minutes run plus 15 added gives a plan of 55, and the event sets realToPlanned.
        if (s.PlannedMinutes is null)
        {
            var running = RunningMinutes(s, _clock.GetUtcNow());
            s.PlannedMinutes = running + minutes;
            Enqueue(s.LocalUuid, "session.extended", new
            {
                add = minutes,
                plannedMinutes = s.PlannedMinutes,
                realToPlanned = true,
            });
        }
        else
        {
            s.PlannedMinutes += minutes;
            Enqueue(s.LocalUuid, "session.extended", new { add = minutes, plannedMinutes = s.PlannedMinutes });
        }
        s.AutoPausedPlannedMinutes = null;
        var now = _clock.GetUtcNow();
        if (s.Status == SessionState.Paused && s.AutoPauseEndsAt is { })
        {
            var ivs = SessionMath.ReadIntervals(s.PausedIntervalsJson);
            var open = ivs.FindLastIndex(i => i.End is null);
            // Closes the last open pause interval at the current time; if no interval is open, the
            // list is written back unchanged.
            if (open >= 0)
                ivs[open] = ivs[open] with { End = now };
            s.PausedIntervalsJson = SessionMath.WriteIntervals(ivs);
            s.Status = SessionState.Active;
            s.AutoPauseEndsAt = null;
            Enqueue(s.LocalUuid, "session.resumed", new { at = now });
            await LogAsync("session.resumed",
                string.Format("Masa {0} süre eklenerek devam ettirildi (#{1})",
                              await TableLabelAsync(s.TableId, ct), s.Id),
                ct, entityId: s.Id, entityType: "session");
        }
        // Computed after resuming, so the unlock reflects the now-active session; a session still
        // paused by hand stays locked.
        var remaining = SessionMath.RemainingSeconds(s, now);
        if (remaining is > 0 && s.Status == SessionState.Active)
            await AgentService.EnqueueForStationAsync(db, s.TableId, "unlock",
                new { maxSeconds = Math.Max(0, remaining!.Value) }, ct);
        await db.SaveChangesAsync(ct);
        var view = await ViewAsync(s, ct);
        // The reservation note is based on the remaining seconds in the freshly built view.
        var note = await UpcomingReservationNoteAsync(s.TableId, view.RemainingSeconds, ct);
        return note is null ? view : view with { ReservationNote = note };
    }
}

/*
 * Turns a tariff view into up to two status badges and a multi-line tooltip, using its sync state
 * and its archived and active flags. The tooltip gets its type, rate, state and sync text from
 * TariffFormats and TariffSyncLabels, so it reads the same as list rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteTor.Edge.Shared;

public static class TariffBadges
{
    public static IReadOnlyList<TariffBadge> Derive(TariffManageView tariff)
    {
        // Capacity 2 matches the most this method adds: one sync badge plus one lifecycle badge.
        var badges = new List<TariffBadge>(2);

        // Any other state, including up to date, gives no sync badge, so an active tariff that is
        // in sync returns an empty list.
        TariffBadge? sync = tariff.SyncState switch
        {
            "conflict" => new TariffBadge(TariffSyncLabels.Conflict, TariffBadgeTone.Danger),
            "failed" => new TariffBadge(TariffSyncLabels.Failed, TariffBadgeTone.Warn),
            "syncing" => new TariffBadge(TariffSyncLabels.Syncing, TariffBadgeTone.Info),
            "pending" => new TariffBadge(TariffSyncLabels.Pending, TariffBadgeTone.Muted),
            _ => null,
        };
        if (sync is not null)
        {
            badges.Add(sync);
        }

        // Archived wins over inactive, so an archived tariff that is also inactive gets only the
        // archived badge, the same way StateLabel decides.
        if (tariff.Archived)
        {
            badges.Add(new TariffBadge("Arşivli", TariffBadgeTone.Muted));
        }
        else if (!tariff.IsActive)
        {
            badges.Add(new TariffBadge("Pasif", TariffBadgeTone.Muted));
        }

        return badges;
    }

    public static string Tooltip(TariffManageView tariff)
    {
        var lines = new List<string>
        {
            tariff.Name,
            $"{TariffFormats.TypeLabel(tariff.Type)} · {TariffFormats.RateText(tariff)}",
            $"Durum: {TariffFormats.StateLabel(tariff)}",
            $"Senkron: {TariffSyncLabels.Describe(tariff.SyncState)}",
        };
        // Optional lines come after the four fixed ones, and the result is joined with "\n" with
        // no trailing newline.
        if (tariff.LocalOnly)
        {
            lines.Add("Bu tarife yalnızca bu cihazda oluşturuldu.");
        }
        if (tariff.PendingOps > 0)
        {
            lines.Add($"{tariff.PendingOps} değişiklik gönderilmeyi bekliyor.");
        }

        return string.Join("\n", lines);
    }
}

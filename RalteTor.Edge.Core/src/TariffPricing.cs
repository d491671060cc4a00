using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public static class TariffPricing
{
    // ─── Helpers de schedule (fonte única) ─────────────────────────────────

    public static decimal Effective(IEnumerable<SnapshotTariffSchedule> schedules, long tariffId, decimal baseRate, DateTime localNow, TariffSlotRule rule = TariffSlotRule.Start)
        => ActiveSchedule(schedules, tariffId, localNow, rule)?.Price ?? baseRate;

    /// <summary>Taxa de abertura efetiva no instante: do schedule ativo, ou a do tariff. Arredondada a 2 casas (AwayFromZero).</summary>
    public static decimal EffectiveOpeningFee(SnapshotTariff tariff, IEnumerable<SnapshotTariffSchedule> schedules, DateTime localNow)
        => Math.Round((decimal)OpeningFeeAt(tariff, schedules, localNow), 2, MidpointRounding.AwayFromZero);

    public static decimal CalculatePrice(SnapshotTariff tariff, IEnumerable<SnapshotTariffSchedule> schedules, int durationMinutes, DateTime periodStart, DateTime periodEnd)
    {
        var sched = schedules as IReadOnlyCollection<SnapshotTariffSchedule> ?? schedules.ToList();
        // The tariff minimum raises the billed duration; for example 10 minutes against a
        // 30-minute minimum is billed as 30.
        var dur   = Math.Max(durationMinutes, tariff.MinimumMinutes);

        // taxa de abertura vem do schedule ativo no instante; fallback para o tariff
        double total = OpeningFeeAt(tariff, sched, periodStart);

        // Only the opening fee at the start is added; it is never weighted across the period.
        total += VariableOnly(tariff, sched, dur, periodStart, periodEnd);

        // Rounding happens before the minimum charge, so the minimum is never rounded up.
        total = ApplyRounding(total, tariff.RoundingType, tariff.RoundingStep);

        // minCharge é teto (garantia), não taxa fixa: se a cobrança apurada ficar
        // abaixo dele, equalizar esse gap. Usa o maior minCharge do período —
        // consistente com SittingCalculated.Total, que recalcula minCharge
        // máximo pela lista de períodos (anterior "fatura parcial" no Detail).
        total = Math.Max(total, MaxMinChargeOver(tariff, sched, periodStart, periodEnd));

        return Math.Round((decimal)total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Só o componente variável (hora cheia ponderada / pacote / diária), sem openingFee e sem arredondamento.</summary>
    public static double VariableOnly(SnapshotTariff tariff, IEnumerable<SnapshotTariffSchedule> schedules, int billableMinutes, DateTime periodStart, DateTime periodEnd, IReadOnlyList<(DateTime s, DateTime e)>? pauses = null)
    {
        var sched = schedules as IReadOnlyCollection<SnapshotTariffSchedule> ?? schedules.ToList();
        // preço variável: inicio do período (pacote/diária especificamente o preço do início)
        double variable = (double)(ActiveSchedule(sched, tariff, periodStart)?.Price ?? tariff.HourlyRate);

        var weightedPricePerHour = WeightedPriceForPeriod(tariff, sched, periodStart, periodEnd, pauses);

        // Incremental hourly billing rounds minutes up to whole increments and scales the
        // increment price by weighted rate over base rate; for example 61 minutes in 15-minute
        // steps is 5 increments. Unknown types charge nothing.
        return tariff.Type switch
        {
            "hourly" when tariff.IncrementPrice > 0 && tariff.IncrementMinutes > 0 =>
                Math.Ceiling((double)billableMinutes / tariff.IncrementMinutes) *
                ((double)tariff.IncrementPrice * (tariff.HourlyRate > 0 ? weightedPricePerHour / (double)tariff.HourlyRate : 1.0)),
            "hourly" => (billableMinutes / 60.0) * weightedPricePerHour,
            "package" or "daily" => variable,
            _ => 0
        };
    }

    private static double OpeningFeeAt(SnapshotTariff tariff, IEnumerable<SnapshotTariffSchedule> schedules, DateTime periodStart)
        => (double)(ActiveSchedule(schedules, tariff, periodStart)?.OpeningFee ?? tariff.OpeningFee);

    /// <summary>MinCharge efetivo no instante — tarifário novo (tar_routing_slots) recorta por zona; fallback tap_min_charge.</summary>
    private static double MinChargeAt(SnapshotTariff tariff, IEnumerable<SnapshotTariffSchedule> schedules, DateTime at)
        => (double)(ActiveSchedule(schedules, tariff, at)?.MinCharge ?? tariff.MinCharge);

    /// <summary>Maior mínimo (por minuto) aplicável dentro de [from,to] — preserva o
    /// comportamento anterior (um único MinCharge) quando não há tar_routing_slots.</summary>
    private static double MaxMinChargeOver(SnapshotTariff tariff, IReadOnlyCollection<SnapshotTariffSchedule> schedules, DateTime from, DateTime to)
    {
        double best = MinChargeAt(tariff, schedules, from);
        // Without active schedules the minimum is the same at every instant, so scanning is
        // skipped.
        if (!schedules.Any(x => x.TariffId == tariff.Id && x.IsActive)) return best;

        int minutes = (int)Math.Floor((to - from).TotalMinutes);
        // The scan is capped at one week of minutes, and a reversed interval scans nothing beyond
        // the start minute.
        int steps = Math.Min(Math.Max(minutes, 0), 7 * 24 * 60);
        for (int k = 1; k < steps; k++)
            best = Math.Max(best, MinChargeAt(tariff, schedules, from.AddMinutes(k)));
        return best;
    }

    /// <summary>Total da sessão de assento com cruzamentos: a taxa de abertura sai UMA vez
    /// (do tariff âncora — primeiro período regular com minutos; a cota absorve as primeiras
    /// horas e sobra minutos num período zero-minuto de outro tariff, que não cobra a própria
    /// abertura). O mínimo: no-pacote cobra o mínimo do último período com minutos — fecha no
    /// limite do período que cruza, continuando no seguinte sem reiniciar; no tar_routing_slots
    /// (MinChargePerPeriod) cada período mantém o seu mínimo. Mínimo máximo dos tariffs prime
    /// (com minuto) como piso, exceto no-pacote que troca de tarifa.</summary>
    public static decimal CalculateSitting(IReadOnlyList<SittingPeriod> periods)
    {
        if (periods.Count == 0) return 0m;

        // The anchor is the first period with minutes, or the last period when none have any; its
        // tariff supplies the opening fee, the minimum quota and the rounding for the whole
        // sitting.
        int anchor = AnchorIndex(periods);
        var tariff = periods[anchor].Tariff;

        int totalMinutes = 0;
        foreach (var p in periods) totalMinutes += p.Minutes;
        // Quota left after all periods; for example a 60-minute minimum over 20 + 15 minutes
        // leaves 25, which is added to the last period only.
        int remainingQuota = tariff.MinimumMinutes - totalMinutes;
        if (remainingQuota < 0) remainingQuota = 0;

        // taxa de abertura do schedule ativo no início do período âncora; fallback tariff.openingFee
        double total = OpeningFeeAt(tariff, periods[anchor].Schedules, periods[anchor].PeriodStart);
        bool minChargePerPeriod = tariff.MinChargePerPeriod;
        int lastIndex = periods.Count - 1;
        bool packageRateCharged = false;

        for (int i = 0; i < periods.Count; i++)
        {
            var item = periods[i];
            int minutes = i == lastIndex ? item.Minutes + remainingQuota : item.Minutes;
            // Zero-minute periods are skipped, except the anchor and, under per-period minimums,
            // the last period, which still owes its own minimum.
            if (minutes <= 0 && i != anchor && !(minChargePerPeriod && i == lastIndex)) continue;

            double variable = VariableOnly(item.Tariff, item.Schedules, minutes, item.PeriodStart, item.PeriodEnd, item.Pauses);

            // pacote/diária assumem as horas presas + variável do adiantamento em um
            // período único (VariableOnly, que dentro da cota vira o piso):
            // no-pacote cobra no final só a diferença; no tar_routing_slots cada
            // tariff cobra a própria tabela no seu prazo - nada é capado.
            if (item.Tariff.Type is "package" or "daily")
            {
                // Only the first package or daily period is charged; later package or daily
                // periods add nothing, so a flat rate is never counted twice.
                if (packageRateCharged) continue;
                packageRateCharged = true;
            }

            // Under per-period minimums each period pays at least its own minimum; otherwise the
            // variable amounts are summed and a single floor is applied after rounding.
            total += minChargePerPeriod
                ? Math.Max(variable, MaxMinChargeOver(item.Tariff, item.Schedules, item.PeriodStart, item.PeriodEnd))
                : variable;
        }

        total = ApplyRounding(total, tariff.RoundingType, tariff.RoundingStep);
        // Per-period minimums are already inside the total, so the session floor is not applied
        // again.
        if (minChargePerPeriod) return Math.Round((decimal)total, 2, MidpointRounding.AwayFromZero);

        // Cada período cobra o mínimo da própria operação e logo depois a próxima, sem
        // reinício — o piso é uma das tabelas da route, como no cobrado.
        total = Math.Max(total, SittingFloor(periods));

        return Math.Round((decimal)total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Índice do período âncora (tariff) da sessão — o primeiro com minutos
    /// (cota é filha da sessão: absorvida do período que trouxe, nada vira período à parte).</summary>
    public static int AnchorIndex(IReadOnlyList<SittingPeriod> periods)
    {
        for (int i = 0; i < periods.Count; i++)
            if (periods[i].Minutes > 0) return i;
        return periods.Count - 1;
    }

    /// <summary>Piso de cobrança da sessão de assento (igual ao fechamento no-cross):
    /// o mínimo da operação acontece uma vez, ao longo da cota + free (Tempo primeiro),
    /// na âncora; cruzado com prime, cada período cobra o mínimo da própria operação
    /// e logo em seguida a próxima.</summary>
    public static decimal SittingMinCharge(IReadOnlyList<SittingPeriod> periods)
    {
        if (periods.Count == 0) return 0m;
        return Math.Round((decimal)SittingFloor(periods), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Taxa de aber­tura efetiva da sessão: a taxa da âncora (registro — o fechamento
    /// cobra uma vez, do tariff âncora, e inclui todos os gaps/schedule ativos no instante).</summary>
    public static decimal SittingOpeningFee(IReadOnlyList<SittingPeriod> periods)
    {
        if (periods.Count == 0) return 0m;
        var a = periods[AnchorIndex(periods)];
        return EffectiveOpeningFee(a.Tariff, a.Schedules, a.PeriodStart);
    }

    private static double SittingFloor(IReadOnlyList<SittingPeriod> periods)
    {
        var a = periods[AnchorIndex(periods)];
        if (a.Tariff.MinChargePerPeriod)   // tariffs novos: cada período no seu tariff cobra o mínimo da zona dele
        {
            var last = periods[^1];
            return MaxMinChargeOver(last.Tariff, last.Schedules, last.PeriodStart, last.PeriodEnd);
        }
        // mínimo único na sessão (absorvido no âncora); no-pacote troca de tarifa na passagem
        // aplica o mínimo MAIS ALTO entre os da âncora e do último período
        if (a.Tariff.HighestMinCharge)
        {
            double highest = 0;
            int last = periods.Count - 1;
            for (int i = 0; i <= last; i++)
            {
                var p = periods[i];
                // Zero-minute periods before the last one are ignored; the last always counts.
                if (i < last && p.Minutes <= 0) continue;  // gaps comerciais não contam
                var m = MaxMinChargeOver(p.Tariff, p.Schedules, p.PeriodStart, p.PeriodEnd);
                if (m > highest) highest = m;
            }
            return highest;
        }
        // A single minimum is scanned from the anchor start to the end of the last period.
        return MaxMinChargeOver(a.Tariff, a.Schedules, a.PeriodStart, periods[^1].PeriodEnd);
    }

    // Média do preço por hora ponderada minuto a minuto dentro do período, pulando minutos em pausa (assento).
    private static double WeightedPriceForPeriod(SnapshotTariff tariff, IReadOnlyCollection<SnapshotTariffSchedule> schedules, DateTime periodStart, DateTime periodEnd, IReadOnlyList<(DateTime s, DateTime e)>? pauses = null)
    {
        // Without active schedules every minute costs the base hourly rate.
        if (!schedules.Any(x => x.TariffId == tariff.Id && x.IsActive))
            return (double)tariff.HourlyRate;

        int minutes = (int)Math.Floor((periodEnd - periodStart).TotalMinutes);
        if (minutes <= 0)
            return (double)(ActiveSchedule(schedules, tariff, periodStart)?.Price ?? tariff.HourlyRate);

        // Periods longer than a week are averaged over their first week only.
        var steps = Math.Min(minutes, 7 * 24 * 60);
        var totalPrice = 0.0;
        int charged = 0;
        var cursor = periodStart;
        for (var k = 0; k < steps; k++)
        {
            if (!IsPaused(cursor, pauses))
            {
                totalPrice += (double)(ActiveSchedule(schedules, tariff, cursor)?.Price ?? tariff.HourlyRate);
                charged++;
            }
            cursor = cursor.AddMinutes(1);
        }
        // When every minute is paused the rate at the period start is used, avoiding division by
        // zero.
        return charged == 0 ? (double)(ActiveSchedule(schedules, tariff, periodStart)?.Price ?? tariff.HourlyRate) : totalPrice / charged;
    }

    private static bool IsPaused(DateTime minute, IReadOnlyList<(DateTime s, DateTime e)>? pauses)
    {
        if (pauses is null) return false;
        for (var i = 0; i < pauses.Count; i++)
            if (minute >= pauses[i].s && minute < pauses[i].e) return true;
        return false;
    }

    /// <summary>
    /// Resolve o schedule vigente no instante (hora local) — delega ao helper canônico
    /// TariffTimeWindow (DATAS/WEEK_HOUR/DAY): slot MESMO dia, pode cruzar meia-noite.
    /// </summary>
    private static SnapshotTariffSchedule? ActiveSchedule(IEnumerable<SnapshotTariffSchedule> schedules, SnapshotTariff tariff, DateTime localNow)
        => ActiveSchedule(schedules, tariff.Id, localNow, tariff.SlotRule);

    private static SnapshotTariffSchedule? ActiveSchedule(IEnumerable<SnapshotTariffSchedule> schedules, long tariffId, DateTime localNow, TariffSlotRule rule)
        => schedules
            .Where(x => x.TariffId == tariffId && x.IsActive && TariffTimeWindow.MatchesLocalMoment(x.DayOfWeek, x.StartTime, x.EndTime, localNow, rule))
            .OrderBy(x => x.DayOfWeek.HasValue ? 0 : 1)  // DAY (específico) vence coringa
            .ThenBy(x => x.Id)                            // determinístico (mais antigo vence)
            .FirstOrDefault();

    private static double ApplyRounding(double amount, string type, int step)
    {
        // An empty type means "up"; a step of 0 or 1 leaves the amount unrounded.
        if ((string.IsNullOrEmpty(type) ? "up" : type) == "none" || step <= 1) return amount;

        return (string.IsNullOrEmpty(type) ? "up" : type) switch
        {
            "up" => Math.Ceiling(amount / step) * step,
            "down" => Math.Floor(amount / step) * step,
            "nearest" => Math.Round(amount / step, MidpointRounding.AwayFromZero) * step,
            _ => amount
        };
    }

    /// <summary>Período de assento já resolvido para precificar: tariff + schedules da saída + minutos + intervalo + pausas.</summary>
    public sealed record SittingPeriod(SnapshotTariff Tariff, IReadOnlyList<SnapshotTariffSchedule> Schedules, int Minutes, DateTime PeriodStart, DateTime PeriodEnd, IReadOnlyList<(DateTime s, DateTime e)>? Pauses = null);
}

/*
 * Builds log-ready pricing diagnostics for a session. From turns each priced period into a
 * SessionPricingPeriodDiagnostic by parsing the period's stored contract JSON; when that yields
 * null, it keeps only the caller's tariff id and minutes and marks the snapshot as missing. The
 * session record gathers the periods, exposes the anchor period, and renders one invariant-culture
 * line that appends each period's fragment numbered from 1.
 */
using System.Globalization;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

public sealed record SessionPricingDiagnostic(
    long SessionId,
    decimal BilledOpeningFee,
    IReadOnlyList<SessionPricingPeriodDiagnostic> Periods)
{
    /// <summary>
    /// This is null when no period is flagged as the anchor, and the first flagged one wins if
    /// several are.
    /// </summary>
    public SessionPricingPeriodDiagnostic? Anchor => Periods.FirstOrDefault(p => p.IsAnchor);

    /// <summary>
    /// For example, session 7 with an opening fee of 5 and two periods renders "session #7 pricing:
    /// billed_opening_fee=5.00 periods=2 | #1 … | #2 …".
    /// </summary>
    public string LogLine =>
        FormattableString.Invariant(
            $"session #{SessionId} pricing: billed_opening_fee={BilledOpeningFee:0.00} periods={Periods.Count}") +
        string.Concat(Periods.Select((p, i) => $" | #{i + 1} {p.LogFragment}"));
}

public sealed record SessionPricingPeriodDiagnostic(
    bool IsAnchor,
    bool HasSnapshot,
    long TariffId,
    string? TariffPublicId,
    int? TariffRevision,
    decimal? OpeningFee,
    int? SlotRule,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int Minutes)
{
    public string LogFragment
    {
        get
        {
            if (!HasSnapshot)
                return FormattableString.Invariant(
                    $"{(IsAnchor ? "anchor " : "")}tariff_id={TariffId} snapshot=missing minutes={Minutes}");
            // A missing public id prints "-", a missing slot rule prints "1", and a null revision
            // prints as empty text.
            return FormattableString.Invariant(
                $"{(IsAnchor ? "anchor " : "")}tariff_id={TariffId} public_id={TariffPublicId ?? "-"} revision={TariffRevision} opening_fee={OpeningFee:0.00} slot_rule={(SlotRule?.ToString(CultureInfo.InvariantCulture) ?? "1")} minutes={Minutes}");
        }
    }

    public static SessionPricingPeriodDiagnostic From(
        string? contractJson,
        long tariffId,
        DateTimeOffset startedAt,
        DateTimeOffset endedAt,
        int minutes,
        bool isAnchor)
    {
        var contract = SessionPricingContract.FromJson(contractJson);
        if (contract is null)
            return new SessionPricingPeriodDiagnostic(
                isAnchor, false, tariffId, null, null, null, null, startedAt, endedAt, minutes);
        // The tariff id here comes from the parsed contract rather than the tariffId argument, so
        // the logged id can differ from the caller's.
        return new SessionPricingPeriodDiagnostic(
            isAnchor,
            true,
            contract.TariffId,
            contract.TariffPublicId,
            contract.TariffRevision,
            contract.Tariff.OpeningFee,
            contract.SlotRule,
            startedAt,
            endedAt,
            minutes);
    }
}

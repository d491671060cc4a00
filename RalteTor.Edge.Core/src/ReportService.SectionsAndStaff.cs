using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

// Locais: sessões e pedidos. Nada da nuvem.
// Os totais respeitam as substituições (RalteTor.Edge.Core.CashCloseReport.Apply).
// A venda líquida de uma sessão é itens + hora: o cartão é só o TITULAR da conta
// (até o termo elegível) e não entra no faturamento.
// Dinheiro repassado a outra sessão (conta mestre ↔ subcontas) não é venda: aparece só
// na saída "Repassado" do quadro, e cada sessão real leva só o que efetivamente é dela.
public sealed partial class ReportService
{
    // Quanto cada sessão real fica da conta, dividindo cada repasse entre os pedidos
    // de origem (já na perspectiva da mestre) e a venda própria da origem.
    public static IReadOnlyList<SectionRevenuePart> SectionRevenueParts(
        IReadOnlyDictionary<long, LocalSession> sessionsById, IReadOnlyList<TransferShare> shares,
        IReadOnlyDictionary<long, List<LocalOrder>> ordersBySession,
        IReadOnlyDictionary<long, SnapshotTable> tableById)
    {
        var parts = new List<SectionRevenuePart>();
        foreach (var group in shares.GroupBy(share => share.TargetSessionId))
        {
            if (!sessionsById.TryGetValue(group.Key, out var target)) continue;
            // A share pointing at the master itself or at a session outside the map is dropped,
            // since it has no separate owner to credit.
            var sources = group.Where(share => share.SourceSessionId != target.Id
                                               && sessionsById.ContainsKey(share.SourceSessionId)).ToList();
            var sourceOrders = ordersBySession.GetValueOrDefault(target.Id) ?? [];
            var originSales = new Dictionary<long, decimal>();
            foreach (var order in sourceOrders)
            {
                // Orders on the master are credited to the source they were moved from, or to the
                // master when that cannot be matched.
                long originId = OrderOriginSessionId(order, target, sources, sessionsById, tableById);
                originSales[originId] = originSales.GetValueOrDefault(originId) + order.Total;
            }
            // Free, refunded, open or zero-total sessions earn nothing, so their net parts and
            // discounts are all zero.
            bool checkOut = target.Status == SessionState.Closed && !target.IsFree && target.RefundedAt is null
                            && target.TotalAmount > 0;
            decimal netTotal = checkOut ? NetSessionRevenue(target) : 0m;
            // The rate is only computed when TotalAmount > 0, which keeps this division from ever
            // dividing by zero.
            decimal rate = checkOut ? netTotal / target.TotalAmount : 0m; // desconto/troca entra aqui
            decimal remainingTotal = netTotal;
            foreach (var share in sources)
            {
                decimal own = share.OwnGross;
                decimal fromOrders = originSales.GetValueOrDefault(share.SourceSessionId);
                decimal basis = own + fromOrders;
                // Each source gets basis times the master's net/gross rate, rounded to cents and
                // capped at what is left, so the parts never exceed the net; e.g. rate 0.9, basis
                // 33.35 gives 30.02.
                decimal net = Math.Clamp(Math.Round(basis * rate, 2, MidpointRounding.AwayFromZero), 0m, remainingTotal);
                remainingTotal -= net;
                parts.Add(new SectionRevenuePart(target.Id, share.SourceSessionId, true, own, fromOrders,
                    checkOut ? Math.Max(0m, basis - net) : 0m, net));
            }
            decimal ownOrdersSum = sourceOrders.Sum(order => order.Total);
            // Own gross is the master total minus what was moved in and minus all its orders,
            // floored at zero so a larger transfer never yields a negative share.
            decimal gross = Math.Max(0m, target.TotalAmount - target.TransferredAmount - ownOrdersSum);
            decimal targetOrders = originSales.GetValueOrDefault(target.Id);
            parts.Add(new SectionRevenuePart(target.Id, target.Id, false, gross, targetOrders,
                checkOut ? Math.Max(0m, gross + targetOrders - remainingTotal) : 0m, remainingTotal));
        }
        return parts;
    }

    // De qual sessão veio o pedido: a de origem conferida pelo "Mesa origem" gravado na
    // transferência; sem ela (ou se não bater com nenhuma origem) é a própria mestre.
    private static long OrderOriginSessionId(LocalOrder order, LocalSession target,
        IReadOnlyList<TransferShare> sources, IReadOnlyDictionary<long, LocalSession> sessionsById,
        IReadOnlyDictionary<long, SnapshotTable> tableById)
    {
        string fromTable = order.TransferredFromTable?.Trim() ?? "";
        if (fromTable.Length == 0) return target.Id;
        var candidates = sources.Select(share => sessionsById[share.SourceSessionId])
            .Where(session =>
            {
                // A table missing from the snapshot is compared by its numeric id instead of its
                // name.
                string name = tableById.TryGetValue(session.TableId, out var table)
                    ? table.Name?.Trim() ?? "" : session.TableId.ToString(CultureInfo.InvariantCulture);
                return name.Length > 0 && string.Equals(name, fromTable, StringComparison.OrdinalIgnoreCase);
            }).ToList();
        if (candidates.Count == 0) return target.Id;
        // When several sources share the table name, the one whose open period covers the order
        // time wins; an open session counts as never ending, and otherwise the first match is
        // used.
        return candidates.FirstOrDefault(session => session.StartedAt <= order.CreatedAt
                && order.CreatedAt <= (session.EndedAt ?? DateTimeOffset.MaxValue))?.Id ?? candidates[0].Id;
    }

    public async Task<IReadOnlyList<ReportStaffOption>> StaffOptionsAsync(CancellationToken ct)
    {
        // a senha anda junto mas nunca vai pro relatório
        var credentials = await _db.OverrideCredentials.AsNoTracking().ToListAsync(ct);
        return credentials
            .Select(row => new ReportStaffOption(row.Id, row.Name))
            .OrderBy(option => option.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    // Sessões de uma funcionária: as que ela começou ou encerrou.
    private async Task<HashSet<long>> CashierSessionIdsAsync(long credentialId, CancellationToken ct)
        => await CashierEntityIdsAsync(credentialId, "session", ["session.started", "session.closed", "session.cancelled"], ct);

    // Vendas avulsas de uma funcionária.
    private async Task<HashSet<long>> CashierQuickSaleIdsAsync(long credentialId, CancellationToken ct)
        => await CashierEntityIdsAsync(credentialId, "order", ["sale.quick"], ct);

    // The cashier of a session or sale is the credential on its activity-log entries.
    private Task<HashSet<long>> CashierEntityIdsAsync(
        long credentialId, string entityType, string[] actions, CancellationToken ct)
        => LoadEntityIdsByCredentialAsync(entityType, actions, credentialId, ct);
}

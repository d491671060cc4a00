/*
 * Live refresh of the selected table's order lines. For an unoccupied table or one without a
 * session it clears the list once. Otherwise it fetches open orders for the session and the
 * kitchen map, then rebuilds lines into scratch lists through ApplySessionBreakdownToPanel. The
 * bound collection is replaced only when the line signature differs from the last one applied, and
 * the outer scroll position is kept.
 */
using System.Net.Http.Json;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    private async Task RefreshSelectedTableOrdersLiveAsync(TableItem it)
    {
        // Resetting the signature ensures a later session repopulates the list even if its lines
        // match the old ones.
        if (!it.Occupied || it.SessionId is not { } sid)
        {
            if (_orderLines.Count > 0 || _selectedOrdersSig.Length > 0)
            {
                _selectedOrdersSig = "";
                _orderLines.Clear();
                ApplyAdisyonEmptyState();
                UpdateOrderKitchenChip(_orderLines);
            }
            return;
        }

        // Any exception drops this refresh silently and leaves the current lines as they were.
        try
        {
            var canEditLines = CanEditOrderLines();
            var all = await Http.GetFromJsonAsync<List<OrderRow>>("/api/local/orders", Json) ?? new List<OrderRow>();
            // Only orders of this session whose status is exactly "open" are kept.
            var sessionOrders = all.Where(o => o.SessionId == sid && o.Status == "open").ToList();
            var activeKitchenByItemId = await FetchTableKitchenMapAsync(it.Id);

            // The selection or session may have changed during the awaits, and stale results must
            // not overwrite another table's panel.
            if (_selectedTableId != it.Id || it.SessionId != sid)
                return;

            await RefreshMemberDiscountLinesAsync(it, sid);
            if (_selectedTableId != it.Id || it.SessionId != sid)
                return;
            // A copy is taken so _selInfo is not rewritten. The detail and period results built
            // here are discarded, and only orderLines is used.
            var detailLines = _selInfo.ToList();
            var tariffPeriods = new List<DetailLine>();
            var orderLines = new List<OrderLineVm>();

            ApplySessionBreakdownToPanel(it, _selLive!, sessionOrders, detailLines, tariffPeriods, orderLines, canEditLines, activeKitchenByItemId, _kitchenGate.CanRequest);

            var sig = BuildOrderLinesSignature(sid, canEditLines, _kitchenGate.CanRequest, orderLines);
            if (sig == _selectedOrdersSig)
                return;

            // Clearing and refilling the bound collection can shift the outer scroll, so the
            // offset is captured and put back if it moved by more than half a pixel.
            var scrollY = DetailBodyScroll?.VerticalOffset ?? 0;
            _selectedOrdersSig = sig;

            _orderLines.Clear();
            foreach (var line in orderLines)
                _orderLines.Add(line);
            ApplyAdisyonEmptyState();
            UpdateOrderKitchenChip(_orderLines);
            if (DetailBodyScroll is not null && Math.Abs(DetailBodyScroll.VerticalOffset - scrollY) > 0.5)
                DetailBodyScroll.ScrollToVerticalOffset(scrollY);
        }
        catch
        {
        }
    }
}

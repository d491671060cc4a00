/*
 * Builds a per-customer summary of outstanding receivables for a search, combining unpaid closed
 * table sessions with manually recorded receivables. It loads all candidate sessions, receivables,
 * payments and customers up front and groups them in memory by customer or receivable id. It then
 * walks each candidate customer, gets row views from ReceivableViewAsync and
 * ManualReceivableViewsAsync, and keeps only rows with a positive remaining amount that match the
 * query. Totals mix those kept session rows with all of the customer's manual records and their
 * payments. Results are sorted by remaining amount, then by latest close time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;
using Serilog;
using System.Text.Json;

namespace RalteTor.Edge.Core;


public sealed partial class SessionService
{
    public async Task<IReadOnlyList<ReceivableCustomerView>> SearchReceivableCustomersAsync(
        string? query,
        bool includeSettled,
        CancellationToken ct)
    {
        var normalized = query?.Trim();
        // Only closed, non-refunded, non-free sessions that have a customer count as table
        // receivables.
        var sessions = await db.Sessions
            .Where(session =>
                session.Status == SessionState.Closed &&
                session.CustomerId != null &&
                session.RefundedAt == null &&
                session.IsFree == false)
            .ToListAsync(ct);
        var receivables = await db.Receivables
            .Where(receivable => receivable.DeletedAt == null && receivable.ReceivableCustomerId != null)
            .ToListAsync(ct);
        // These payments point at a receivable customer rather than at one receivable, and are
        // added to that customer's PaidAmount as a lump sum.
        var receivablePayments = await db.Payments
            .Where(payment => payment.ReceivableCustomerId != null)
            .ToListAsync(ct);
        var customers = await db.Customers
            .Where(customer => customer.DeletedAt == null)
            .ToDictionaryAsync(customer => customer.Id, ct);
        // The snapshot is the fallback for name and tags when a customer is missing from the live
        // dictionary, for example because it is soft-deleted.
        var customerSnapshots = await customersSnapshotAsync(ct);
        var receivableIds = receivables.Select(item => item.Id).ToList();
        var payments = await db.Payments
            .Where(payment => payment.ReceivableId != null && receivableIds.Contains(payment.ReceivableId.Value))
            .ToListAsync(ct);

        var rows = new Dictionary<long, ReceivableCustomerView>();
        var sessionsByCustomer = sessions
            .Where(session => session.CustomerId != null)
            .GroupBy(session => session.CustomerId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
        var recordsByCustomer = receivables
            .Where(receivable => receivable.ReceivableCustomerId != null)
            .GroupBy(receivable => receivable.ReceivableCustomerId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
        var paymentsByReceivable = payments
            .Where(payment => payment.ReceivableId != null)
            .GroupBy(payment => payment.ReceivableId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());
        var paymentsByCustomer = receivablePayments
            .GroupBy(payment => payment.ReceivableCustomerId!.Value)
            .ToDictionary(group => group.Key, group => group.ToList());

        // With a non-blank query, customers whose name matches become candidates even if they have
        // no qualifying sessions or records, so their remaining total may be zero and their row
        // kept only when includeSettled is true.
        var customerIds = customers
            .Where(customer => !string.IsNullOrWhiteSpace(normalized) && MatchesText(customer.Value.Name, normalized))
            .Select(customer => customer.Key)
            .ToHashSet();

        // Every customer with a qualifying session or receivable is a candidate whatever the
        // query, because the text filter is applied per row below; the set drops duplicate ids.
        foreach (var kv in sessionsByCustomer)
        {
            customerIds.Add(kv.Key);
        }

        foreach (var kv in recordsByCustomer)
        {
            customerIds.Add(kv.Key);
        }

        foreach (var customerId in customerIds)
        {
            var customerSessions = sessionsByCustomer.GetValueOrDefault(customerId) ?? [];
            var customerRecords = recordsByCustomer.GetValueOrDefault(customerId) ?? [];
            // The name comes from the live customer, then the snapshot, then a label built from
            // the id.
            var customerName = GetCustomerName(customers.GetValueOrDefault(customerId), customerSnapshots.GetValueOrDefault(customerId), $"顾客 #{customerId}");

            var customerRows = new List<ReceivableView>();
            var sessionRows = new List<ReceivableView>();

            foreach (var session in customerSessions)
            {
                // Each session is awaited in turn. A row is kept only if something is still owed
                // and the query is blank or matches the customer name or table name.
                var sessionRow = await ReceivableViewAsync(session, ct);
                if (sessionRow.RemainingAmount <= 0)
                    continue;
                if (!string.IsNullOrWhiteSpace(normalized) &&
                    !MatchesText(customerName, normalized) &&
                    !MatchesText(sessionRow.TableName, normalized))
                    continue;
                customerRows.Add(sessionRow);
                sessionRows.Add(sessionRow);
            }

            // Manual rows pass the same filter, but match on the row's own text instead of a table
            // name.
            foreach (var row in await ManualReceivableViewsAsync(customerId, ct))
            {
                if (row.RemainingAmount <= 0)
                    continue;
                if (!string.IsNullOrWhiteSpace(normalized) &&
                    !MatchesText(customerName, normalized) &&
                    !MatchesReceivableViewText(row, normalized))
                    continue;
                customerRows.Add(row);
            }

            // Example: session rows with 30 remaining and manual rows with 20 give 50; a session
            // with 0 remaining was already skipped and is not counted.
            var remainingTotal = customerRows.Sum(row => row.RemainingAmount);
            if (!includeSettled && remainingTotal <= 0)
                continue;

            // TableSessionCount and the session part of the sums cover only the kept session rows.
            // ManualReceivableCount and the manual amounts and payments cover every record of the
            // customer, unfiltered.
            rows[customerId] = new ReceivableCustomerView
            {
                CustomerId = customerId,
                CustomerName = customerName,
                CustomerTags = customers.GetValueOrDefault(customerId)?.Tags ?? GetCustomerTags(customerSnapshots.GetValueOrDefault(customerId)),
                TableSessionCount = sessionRows.Count,
                ManualReceivableCount = customerRecords.Count,
                TotalAmount = sessionRows.Sum(row => row.Amount) + customerRecords.Sum(record => record.Amount),
                PaidAmount = sessionRows.Sum(row => row.PaidAmount) +
                    customerRecords.Sum(record =>
                        (paymentsByReceivable.GetValueOrDefault(record.Id) ?? []).Sum(payment => payment.Amount)) +
                    (paymentsByCustomer.GetValueOrDefault(customerId) ?? []).Sum(payment => payment.Amount),
                RemainingAmount = remainingTotal,
                LastClosedAt = customerRows.OrderByDescending(row => row.ClosedAt).FirstOrDefault()?.ClosedAt
            };
        }

        // A missing LastClosedAt is treated as the earliest time, so among equal remaining amounts
        // it sorts last.
        return rows.Values
            .OrderByDescending(row => row.RemainingAmount)
            .ThenByDescending(row => row.LastClosedAt ?? DateTimeOffset.MinValue)
            .ToList();
    }
}

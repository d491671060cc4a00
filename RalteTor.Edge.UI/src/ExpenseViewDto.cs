/*
 * Carries one expense's fields plus its date, which ExpenseRow lacks.
 */
using System;

namespace RalteTor.Edge.UI;

internal sealed record ExpenseViewDto(
    long Id,
    string Category,
    string Title,
    decimal Amount,
    DateTimeOffset ExpenseDate);

/*
 * Private record nested in ReportsWindow, holding one movement's amount, type, payment method,
 * optional note and timestamp.
 */
using System;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow : FluentWindow
{

    /// <summary>
    /// Equality compares all five values; Note alone may be null.
    /// </summary>
    private sealed record MovementDto(
        decimal Amount,
        string Type,
        string PaymentMethod,
        string? Note,
        DateTimeOffset CreatedAt);
}


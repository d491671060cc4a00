/*
 * Two init-only row models for a WPF gamepad inventory: one for each gamepad asset and one for
 * each service record. Raw fields are set once when a row is built, and the computed properties
 * turn them into text, brushes and visibility for binding. Both models key their display on
 * lowercase status codes such as "in_service".
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace RalteTor.Edge.UI;

public sealed class GamepadRowVm
{
    public long Id { get; init; }
    public string AssetCode { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public long? AssignedTableId { get; init; }
    public string? AssignedTableName { get; init; }
    public string Status { get; init; } = "spare";
    public string? Condition { get; init; }
    public string? Notes { get; init; }
    public DateTimeOffset? LastCountedAt { get; init; }
    public int OpenServiceCount { get; init; }

    /// <summary>
    /// Service status wins over an assignment, so an "in_service" pad with a table id still shows
    /// the service text. The table name shows only when both the id and a non-blank name are
    /// present; otherwise the spare-cabinet text shows.
    /// </summary>
    public string LocationText => Status == "in_service" ? "🔧 Serviste / Tamirde" : 
        (AssignedTableId.HasValue && !string.IsNullOrWhiteSpace(AssignedTableName) ? AssignedTableName : "📦 Yedek Dolabı");

    /// <summary>
    /// Unknown codes are shown as the raw status string.
    /// </summary>
    public string StatusLabel => Status switch
    {
        "in_use"     => "Masada",
        "spare"      => "Yedekte",
        "in_service" => "Serviste",
        "broken"     => "Arızalı",
        _            => Status
    };

    /// <summary>
    /// Each read builds a new brush. For the four known codes, the background uses alpha 32 of 255
    /// over the same RGB as StatusFg, while the fallback uses a different gray.
    /// </summary>
    public Brush StatusBg => Status switch
    {
        "in_use"     => new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)),
        "spare"      => new SolidColorBrush(Color.FromArgb(32, 99, 102, 241)),
        "in_service" => new SolidColorBrush(Color.FromArgb(32, 245, 158, 11)),
        "broken"     => new SolidColorBrush(Color.FromArgb(32, 220, 38, 38)),
        _            => new SolidColorBrush(Color.FromArgb(32, 148, 163, 184))
    };

    public Brush StatusFg => Status switch
    {
        "in_use"     => new SolidColorBrush(Color.FromRgb(22, 163, 74)),
        "spare"      => new SolidColorBrush(Color.FromRgb(99, 102, 241)),
        "in_service" => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
        "broken"     => new SolidColorBrush(Color.FromRgb(220, 38, 38)),
        _            => new SolidColorBrush(Color.FromRgb(100, 116, 139))
    };

    public string ConditionText => string.IsNullOrWhiteSpace(Condition) ? 
        "Sorunsuz" : Condition;

    public Visibility NotesVisibility => string.IsNullOrWhiteSpace(Notes) ? Visibility.Collapsed : Visibility.Visible;
}

public sealed class GamepadServiceRowVm
{
    public long Id { get; init; }
    public long GamepadAssetId { get; init; }
    public string GamepadCode { get; init; } = string.Empty;
    public string GamepadModel { get; init; } = string.Empty;
    public DateTimeOffset SentDate { get; init; }
    public DateTimeOffset? ReturnDate { get; init; }
    public string IssueDescription { get; init; } = string.Empty;
    public string RepairVendor { get; init; } = string.Empty;
    public decimal Cost { get; init; }
    /// <summary>
    /// A record built without Status counts as in service and so shows the return button.
    /// </summary>
    public string Status { get; init; } = "in_service";
    public string? Notes { get; init; }

    /// <summary>
    /// Dates are shifted to local time before day.month.year formatting, so the shown day can
    /// differ from the stored one.
    /// </summary>
    public string SentDateText => SentDate.ToLocalTime().ToString("dd.MM.yyyy");
    public string ReturnDateText => ReturnDate.HasValue ? ReturnDate.Value.ToLocalTime().ToString("dd.MM.yyyy") : "—";
    /// <summary>
    /// Zero or negative cost shows a dash; 1234.5 becomes two-decimal grouped text in the current
    /// culture.
    /// </summary>
    public string CostText => Cost > 0 ? $"{Cost:N2} ₺" : "—";

    public Visibility ReturnButtonVisibility => Status == "in_service" ? Visibility.Visible : Visibility.Collapsed;
}

/*
 * Holds one account as a bindable row for a WPF list. Most values are set once at creation through
 * init-only properties. Only the reveal flag, the revealed password and the revealed backup code
 * can change, and their setters raise PropertyChanged for themselves and for the derived
 * properties named in those setters. The derived getters (password text, eye icon and tooltip, 2FA
 * text and visibility, table labels, status label and brushes) are computed on every read, so
 * nothing is cached. Mask returns a row to its hidden state.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Media;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace RalteTor.Edge.UI;

public sealed class PsnAccountRowVm : INotifyPropertyChanged
{
    public long Id { get; init; }
    public string AccountName { get; init; } = string.Empty;
    public bool HasPassword { get; init; }
    public int BackupCodeCount { get; init; }
    public string? RevealedPassword
    {
        get => _revealedPassword;
        // The equality check stops repeat notifications. DisplayPassword is notified too because
        // its text depends on this value.
        set { if (_revealedPassword != value) { _revealedPassword = value; OnPropertyChanged(nameof(RevealedPassword)); OnPropertyChanged(nameof(DisplayPassword)); } }
    }
    private string? _revealedPassword;

    public string? RevealedBackupCode
    {
        get => _revealedBackupCode;
        set
        {
            if (_revealedBackupCode != value)
            {
                _revealedBackupCode = value;
                OnPropertyChanged(nameof(RevealedBackupCode));
                OnPropertyChanged(nameof(BackupCodeText));
                OnPropertyChanged(nameof(BackupCodeVisibility));
            }
        }
    }
    private string? _revealedBackupCode;

    public bool IsPasswordRevealed
    {
        get => _revealed;
        // Turning the reveal on or off refreshes the password text, eye icon, tooltip and 2FA text
        // in one step.
        set { if (_revealed != value) { _revealed = value; OnPropertyChanged(nameof(IsPasswordRevealed)); OnPropertyChanged(nameof(DisplayPassword)); OnPropertyChanged(nameof(EyeIcon)); OnPropertyChanged(nameof(EyeTooltip)); OnPropertyChanged(nameof(BackupCodeText)); } }
    }
    private bool _revealed;

    /// <summary>
    /// Revealed &amp; non-empty ise gerçek şifre, aksi durumda bullets.
    /// </summary>
    public string DisplayPassword
    {
        get
        {
            // A revealed but null or empty password falls through. With HasPassword true it still
            // shows bullets, and with HasPassword false it shows "Şifre yok".
            if (IsPasswordRevealed && !string.IsNullOrEmpty(RevealedPassword)) return RevealedPassword!;
            if (!HasPassword) return "Şifre yok";
            return "••••••••••••";
        }
    }

    public SymbolRegular EyeIcon => IsPasswordRevealed ? SymbolRegular.EyeOff24 : SymbolRegular.Eye24;
    public string EyeTooltip => PsnCashierText.EyeTooltip(IsPasswordRevealed);

    public void Mask()
    {
        // Each assignment raises its own notifications. Afterwards the password shows its masked
        // or "no password" form, and the 2FA text falls back to the code count or to empty.
        IsPasswordRevealed = false;
        RevealedPassword = null;
        RevealedBackupCode = null;
    }

    public string BackupCodeText
    {
        get
        {
            // Show when revealed and has code, or when account has backup codes (count > 0)
            if (IsPasswordRevealed && !string.IsNullOrEmpty(RevealedBackupCode))
                return $"2FA: {RevealedBackupCode}";
            // For example, if nothing is revealed and BackupCodeCount is 3, this gives "2FA: 3 kod
            // tanımlı". If the count is 0 and nothing is revealed, the result is an empty string.
            if (BackupCodeCount > 0)
                return $"2FA: {BackupCodeCount} kod tanımlı";
            return "";
        }
    }

    /// <summary>
    /// Uses the same conditions as BackupCodeText, so the line collapses exactly when that text
    /// would be empty.
    /// </summary>
    public System.Windows.Visibility BackupCodeVisibility =>
        (BackupCodeCount > 0 || (IsPasswordRevealed && !string.IsNullOrEmpty(RevealedBackupCode)))
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    public string Games { get; init; } = string.Empty;
    public long? PrimaryTableId { get; init; }
    public string? PrimaryTableName { get; init; }
    public long? SecondaryTableId { get; init; }
    public string? SecondaryTableName { get; init; }
    /// <summary>
    /// A whitespace-only table name counts as unassigned. The table ids are not consulted.
    /// </summary>
    public string PrimaryText => !string.IsNullOrWhiteSpace(PrimaryTableName) ? "PRI: " + PrimaryTableName : "Pri: Atanmadı";
    public string SecondaryText => !string.IsNullOrWhiteSpace(SecondaryTableName) ? "SEC: " + SecondaryTableName : "Sec: Atanmadı";
    public string Status { get; init; } = "active";
    public bool NeedsReentry { get; init; }

    /// <summary>
    /// Matching is case-sensitive, and any unknown status string is shown as it is.
    /// </summary>
    public string StatusLabel => Status switch { "active" => "Aktif", "suspended" => "Askıda", "issue" => "Sorunlu", _ => Status };
    /// <summary>
    /// Each read creates a new brush. The backgrounds use alpha 32 for a translucent tint, and
    /// there is a separate fallback for any other status.
    /// </summary>
    public Brush StatusBg => Status switch
    {
        "active" => new SolidColorBrush(Color.FromArgb(32, 22, 163, 74)),
        "suspended" => new SolidColorBrush(Color.FromArgb(32, 245, 158, 11)),
        "issue" => new SolidColorBrush(Color.FromArgb(32, 220, 38, 38)),
        _ => new SolidColorBrush(Color.FromArgb(32, 148, 163, 184))
    };
    public Brush StatusFg => Status switch
    {
        "active" => new SolidColorBrush(Color.FromRgb(22, 163, 74)),
        "suspended" => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
        "issue" => new SolidColorBrush(Color.FromRgb(220, 38, 38)),
        _ => new SolidColorBrush(Color.FromRgb(100, 116, 139))
    };
    public string? Notes { get; init; }
    public System.Windows.Visibility NotesVisibility => !string.IsNullOrWhiteSpace(Notes) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Handlers run synchronously on the thread that called the setter.
    /// </summary>
    private void OnPropertyChanged(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>Lightweight table DTO.</summary>
public sealed class TableItemVm
{
    /// <summary>
    /// Plain init-only values with no change notification, so a bound view will not see later
    /// changes.
    /// </summary>
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
}

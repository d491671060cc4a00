using System.ComponentModel;
using System.Globalization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>One editable visit-discount tier in LoyaltyWindow: the visit number and the percent as typed.</summary>
internal sealed class VisitTierRow : INotifyPropertyChanged
{
    private string _visitText = "";
    private string _percentText = "";

    public string VisitText
    {
        get => _visitText;
        set { if (_visitText == value) return; _visitText = value ?? ""; Raise(nameof(VisitText)); }
    }

    public string PercentText
    {
        get => _percentText;
        set { if (_percentText == value) return; _percentText = value ?? ""; Raise(nameof(PercentText)); }
    }

    /// <summary>Both boxes empty: the row is ignored.</summary>
    public bool IsBlank => string.IsNullOrWhiteSpace(VisitText) && string.IsNullOrWhiteSpace(PercentText);

    /// <summary>The visit number must be a whole number; the percent accepts a comma or a dot.</summary>
    public bool TryRead(out int visit, out decimal percent)
    {
        percent = 0;
        return int.TryParse(VisitText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out visit)
            & LoyaltySettingsContract.TryParseNumber(PercentText, out percent);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

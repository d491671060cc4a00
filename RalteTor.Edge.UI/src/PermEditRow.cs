using System.ComponentModel;

namespace RalteTor.Edge.UI;

/// <summary>A checkable row of the role editor: a permission (or a report section) and whether it is granted.</summary>
internal sealed class PermEditRow(string key, string label, string group, bool granted) : INotifyPropertyChanged
{
    private bool _granted = granted;

    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Group { get; } = group;

    public bool Granted
    {
        get => _granted;
        set
        {
            if (_granted == value) return;
            _granted = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Granted)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/*
 * Holds one feed entry for display: its text line, brush and optional action. It keeps the bare
 * message apart from the line so the line can be rebuilt later. SetPrivacyMode re-formats the line
 * through ViewPrivacy, using the timestamp form only when a timestamp was given. Listeners are
 * notified only when the resulting text actually differs.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace RalteTor.Edge.UI;

internal sealed class FeedLine : INotifyPropertyChanged
{
    private string _line;
    private readonly string _timestamp;
    private readonly string _rawMessage;

    public FeedLine(string line, Brush brush, string? action = null, string? timestamp = null, string? rawMessage = null)
    {
        _line = line;
        Brush = brush;
        Action = action;
        _timestamp = timestamp;
        
        // Without an explicit raw message, it is taken from the text after the first arrow, or is
        // the whole line if there is no arrow.
        if (rawMessage != null)
        {
            _rawMessage = rawMessage;
        }
        else
        {
            // Line contains "timestamp → message" or just "message"
            if (line.Contains("→ "))
            {
                // Adding 2 skips the arrow and its trailing space, so "10:05 → Order" yields
                // "Order".
                int idx = line.IndexOf("→ ") + 2;
                _rawMessage = line.Substring(idx, line.Length - idx);
            }
            else
            {
                _rawMessage = line;
            }
        }
    }

    public string Line
    {
        get { return _line; }
        // Comparing first keeps PropertyChanged from firing when a privacy switch produces
        // identical text.
        private set
        {
            if (_line != value)
            {
                _line = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Line)));
            }
        }
    }

    public Brush Brush { get; }
    public string? Action { get; }

    /// <summary>
    /// Derived from the current, possibly privacy-formatted line rather than the stored raw
    /// message, so its value follows the last SetPrivacyMode call.
    /// </summary>
    public string MessageOnly
    {
        get
        {
            if (_line.Contains("→ "))
            {
                int idx = _line.IndexOf("→ ") + 2;
                return _line.Substring(idx, _line.Length - idx);
            }
            return _line;
        }
    }

    public void SetPrivacyMode(global::RalteTor.Edge.Shared.FeedPrivacyMode mode)
    {
        if (_timestamp != null)
        {
            Line = global::RalteTor.Edge.Shared.ViewPrivacy.FormatFeedLine(_timestamp, _rawMessage, mode, null);
        }
        else
        {
            Line = global::RalteTor.Edge.Shared.ViewPrivacy.FormatFeedEvent(_rawMessage, mode, null);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

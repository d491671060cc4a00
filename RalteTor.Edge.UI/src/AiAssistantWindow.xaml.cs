/*
 * A chat-style window that asks a local HTTP API for a period summary and for answers to typed or
 * preset questions, and shows each one as a bubble. The period combo box supplies the day count
 * for both calls. One _busy flag, set only through SetBusy, stops a summary load and a question
 * from overlapping and disables the controls meanwhile. Replies are JSON objects whose "text"
 * property goes through a small line-based formatter. Loading a summary clears the thread, while
 * asking adds to it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace RalteTor.Edge.UI;

/// <summary>Yerel yapay zekâ müdür asistanı.</summary>
public partial class AiAssistantWindow : Wpf.Ui.Controls.FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Checked at the start of LoadSummaryAsync and AskAsync; a call made while it is true returns
    /// without doing anything.
    /// </summary>
    private bool _busy;

    public string StationToken { get; init; } = string.Empty;
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8)
    };

    public AiAssistantWindow()
    {
        InitializeComponent();
        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Parses the selected item's Tag as the day count, so Tag "7" gives 7. No selection or an
    /// unparsable Tag gives 1.
    /// </summary>
    private int SelectedDays =>
        PeriodBox.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
        item.Tag is string tag && int.TryParse(tag, out var days)
            ? days : 1;

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        QuestionBox.Focus();
        await LoadSummaryAsync();
    }

    /// <summary>
    /// Ignored until the window has loaded, because OnWindowLoaded makes the first load after
    /// setting the auth header; later changes reload the summary.
    /// </summary>
    private async void OnPeriodChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (IsLoaded)
            await LoadSummaryAsync();
    }

    // -- Dönem özeti --
    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadSummaryAsync();

    private async Task LoadSummaryAsync()
    {
        if (_busy)
            return;
        SetBusy(true);
        // A summary starts a fresh conversation, so earlier questions and answers are removed.
        Thread.Children.Clear();
        try
        {
            // GetFromJsonAsync throws on a non-success status, so server errors show up as the
            // exception message in ErrText rather than as a bubble.
            var body = await _http.GetFromJsonAsync<JsonElement>(
                $"/api/local/ai/summary?days={SelectedDays}", Json);
            AddBubble("Asistan", ReadText(body), fromUser: false);
        }
        catch (Exception ex)
        {
            ShowError("Özet alınamadı: " + ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the controls are always enabled again.
            SetBusy(false);
        }
    }

    // -- Soru-cevap --
    private async void OnAsk(object sender, RoutedEventArgs e) => await AskAsync(QuestionBox.Text);

    private async void OnQuickAsk(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement el && el.Tag is string question)
            await AskAsync(question);
    }

    /// <summary>
    /// The key is marked handled so Enter is not processed further after the question is sent.
    /// </summary>
    private async void OnQuestionKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        await AskAsync(QuestionBox.Text);
    }

    /// <summary>
    /// An empty or whitespace question, or a call while busy, does nothing and leaves the text box
    /// as it is. Otherwise the user's bubble is added and the box cleared before the request, so
    /// the question stays visible even if the call fails. A non-success reply becomes an assistant
    /// bubble, and exceptions go to ErrText.
    /// </summary>
    private async Task AskAsync(string? raw)
    {
        var question = raw?.Trim() ?? string.Empty;
        if (_busy || question.Length == 0)
            return;
        AddBubble("Siz", question, fromUser: true);
        QuestionBox.Text = "";
        SetBusy(true);
        try
        {
            var response = await _http.PostAsJsonAsync(
                "/api/local/ai/ask",
                new { question, days = SelectedDays },
                Json);
            if (!response.IsSuccessStatusCode)
            {
                AddBubble("Asistan", await ReadErrorAsync(response), fromUser: false);
                return;
            }
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            AddBubble("Asistan", ReadText(body), fromUser: false);
        }
        catch (Exception ex)
        {
            ShowError("Cevap alınamadı: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Returns an empty string when the body is not an object or has no "text". A non-string "text"
    /// makes GetString throw, which both callers catch.
    /// </summary>
    private static string ReadText(JsonElement body) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty("text", out var text)
            ? text.GetString() ?? ""
            : "";

    // -- Sohbet balonu --
    private void AddBubble(string speaker, string text, bool fromUser)
    {
        // Builds a speaker caption above the formatted text. User bubbles are aligned right and
        // assistant bubbles left, with a 640 pixel maximum width.
        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = speaker,
            Style = (Style)Resources["Caption"],
            Margin = new Thickness(0, 0, 0, 4)
        });
        content.Children.Add(RenderMarkdown(text));
        var bubble = new System.Windows.Controls.Border
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(14, 11, 14, 11),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            MaxWidth = 640,
            HorizontalAlignment = fromUser
                ? System.Windows.HorizontalAlignment.Right
                : System.Windows.HorizontalAlignment.Left,
            Child = content
        };
        // Resource references are used instead of fixed brushes, so the bubble picks up changes to
        // the "PrimaryTint", "Surface2", "PrimaryLine" and "Stroke" entries.
        bubble.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, fromUser ? "PrimaryTint" : "Surface2");
        bubble.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, fromUser ? "PrimaryLine" : "Stroke");
        Thread.Children.Add(bubble);
        // Keeps the newest bubble in view.
        ThreadScroll.ScrollToEnd();
    }

    /// Asistan cevabı basit biçimli metindir; tam bir markdown motoruna gerek yok —
    /// satırlar basılır, "# " başlıkları, "_..._" satırları ve "**kalın**" parçaları
    /// TextBlock biçimiyle gösterilir.
    private static UIElement RenderMarkdown(string text)
    {
        var stack = new System.Windows.Controls.StackPanel();
        // Normalising CRLF first stops a trailing '\r' from staying in each line. Each empty line
        // becomes a 7 pixel spacer.
        foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (rawLine.Length == 0)
            {
                stack.Children.Add(new System.Windows.Controls.Border { Height = 7 });
                continue;
            }
            var line = rawLine;
            var block = new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 2),
                FontSize = 13
            };
            block.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink");
            // The heading and italic checks combine, so "# _note_" renders as bold, 15 pixel,
            // italic "note".
            var asHeading = line.StartsWith("# ", StringComparison.Ordinal);
            if (asHeading)
            {
                block.FontSize = 15;
                block.FontWeight = FontWeights.Bold;
                line = line[2..];
            }
            // Length > 2 keeps "_" and "__" as literal text. Italic lines skip bold parsing, so
            // "**" inside them stays visible.
            if (line.Length > 2 && line[0] == '_' && line[^1] == '_')
            {
                block.FontStyle = FontStyles.Italic;
                block.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Ink3");
                block.Inlines.Add(new System.Windows.Documents.Run(line[1..^1]));
            }
            else
            {
                AppendWithBold(block, line);
            }
            stack.Children.Add(block);
        }
        return stack;
    }

    /// **kalın** parçalarını ayırır (en basit ayırıcı; iç içe gereksiz).
    private static void AppendWithBold(System.Windows.Controls.TextBlock target, string line)
    {
        // For example, "a **b** c" yields Run "a ", Bold "b", Run " c". An opening "**" with no
        // closing one leaves the rest literal, markers included.
        const string mark = "**";
        var position = 0;
        while (position < line.Length)
        {
            var open = line.IndexOf(mark, position, StringComparison.Ordinal);
            if (open < 0)
            {
                target.Inlines.Add(new System.Windows.Documents.Run(line[position..]));
                return;
            }
            var close = line.IndexOf(mark, open + mark.Length, StringComparison.Ordinal);
            if (close < 0)
            {
                target.Inlines.Add(new System.Windows.Documents.Run(line[position..]));
                return;
            }
            if (open > position)
                target.Inlines.Add(new System.Windows.Documents.Run(line[position..open]));
            target.Inlines.Add(new System.Windows.Documents.Bold(
                new System.Windows.Documents.Run(line[(open + mark.Length)..close])));
            position = close + mark.Length;
        }
    }

    /// <summary>
    /// BusyText appears only when the thread holds nothing else. Starting work hides any earlier
    /// error.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        AskBtn.IsEnabled = !busy;
        RefreshBtn.IsEnabled = !busy;
        PeriodBox.IsEnabled = !busy;
        BusyText.Visibility = busy && Thread.Children.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
            ErrText.Visibility = Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        ErrText.Text = message;
        ErrText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Uses the body's "error" string when there is one. Otherwise, or when the body is not JSON or
    /// "error" is not a string, it returns the generic text with the numeric status, for example
    /// 500.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        var fallback = $"İşlem başarısız ({(int)response.StatusCode}).";
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var error))
                return error.GetString() ?? fallback;
        }
        catch
        {
            // Gövde okunamazsa genel mesaj gösterilir.
        }
        return fallback;
    }
}

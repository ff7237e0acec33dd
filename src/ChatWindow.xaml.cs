using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace TelveDor;

/// <summary>
/// The panel Ctrl Ctrl opens at the text cursor. With nothing selected it writes what you type;
/// with your own text selected it rewrites it; with a message someone sent selected it explains
/// the message and writes your reply. The window is made once and only hidden between uses.
/// </summary>
public partial class ChatWindow : Window
{
    enum Mode { Write, Rewrite, Reply }

    static readonly Brush Ready = new SolidColorBrush(Color.FromRgb(30, 158, 80));
    static readonly Brush Down = new SolidColorBrush(Color.FromRgb(217, 48, 37));

    FocusContext ctx = null!;
    Mode mode;
    Tone tone = Tone.Formal;
    string answer = "";
    string? buyUrl;
    bool opening;
    CancellationTokenSource? writing, explaining;
    readonly ContextMenu languageMenu = new();

    // Where the panel may go, in WPF units: the work area and the anchor's top and bottom.
    Rect area;
    double anchorTop, anchorBottom;
    bool above;

    public ChatWindow()
    {
        InitializeComponent();
        StatusText.Text = Config.Current.ShortLabel;
    }

    /// <summary>Ctrl Ctrl: opens at the caret, brings an open panel back, or closes it.</summary>
    public async void Toggle()
    {
        if (opening) return;
        if (IsVisible)
        {
            if (IsActive) ClosePanel();
            else BringForward();
            return;
        }
        opening = true;
        try
        {
            // Captured while the other app is still in front.
            var context = FocusTracker.Capture();
            if (context.SelectedText is null && SelectionGrabber.ShouldTry(context.Window)
                && await SelectionGrabber.CopySelectionAsync() is { } grabbed)
                context = context with { SelectedText = grabbed, SelectionEditable = true };
            ShowPanel(context);
        }
        finally { opening = false; }
    }

    internal void ShowPanel(FocusContext context)
    {
        Stop();
        ctx = context;
        mode = ctx.SelectedText is null ? Mode.Write : ctx.SelectionEditable ? Mode.Rewrite : Mode.Reply;
        DebugLog.Write($"panel opened at {ctx.Source} ({mode})");

        answer = "";
        AnswerText.Text = "";
        AnswerPanel.Visibility = Visibility.Collapsed;
        ShowError(null);
        MessagePanel.Visibility = mode == Mode.Reply ? Visibility.Visible : Visibility.Collapsed;
        MessageText.Text = mode == Mode.Reply ? ctx.SelectedText ?? "" : "";
        MeaningText.Text = "";
        InputBox.Text = mode == Mode.Rewrite ? ctx.SelectedText ?? "" : "";
        InputBox.CaretIndex = InputBox.Text.Length;
        InputHint.Text = mode == Mode.Reply
            ? "Your idea for the reply, or Enter for a suggestion"
            : "Type in Banglish, Bangla or English, then Enter";
        UseButton.Visibility = mode == Mode.Reply ? Visibility.Collapsed : Visibility.Visible;
        CopyButton.Visibility = mode == Mode.Reply ? Visibility.Visible : Visibility.Collapsed;
        UseButton.IsEnabled = CopyButton.IsEnabled = false;
        LanguageText.Text = Config.Current.OutputLanguage.Label;

        Place(ctx.Anchor);
        Show();
        BringForward();
        AI.WarmUp();
        _ = RefreshMetersAsync();

        if (mode == Mode.Reply) _ = ExplainAsync();
        else if (mode == Mode.Rewrite) _ = WriteAsync();
    }

    void BringForward()
    {
        Activate();
        // Opened from another app's keystroke, Activate alone can leave the focus where it was.
        Native.ForceForeground(new WindowInteropHelper(this).Handle);
        InputBox.Focus();
    }

    /// <summary>Esc in another app. Esc in the panel itself closes it through Window_KeyDown.</summary>
    public void CloseFromOutsideEsc()
    {
        if (IsVisible && !IsActive) ClosePanel();
    }

    /// <summary>Signed out: the panel never stays over a signed-out state.</summary>
    public void HideIfOpen()
    {
        if (IsVisible) ClosePanel();
    }

    void ClosePanel()
    {
        Stop();
        Hide();
    }

    /// <summary>Stops a running answer and explanation.</summary>
    void Stop()
    {
        writing?.Cancel();
        explaining?.Cancel();
        writing = explaining = null;
    }

    /// <summary>The window is reused, so closing it (Alt+F4) only hides it.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        ClosePanel();
    }

    // ------------------------------------------------------------ placement

    /// <summary>Below the anchor, or above it when there is more room there, inside the work area.</summary>
    void Place(Native.RECT anchor)
    {
        var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(anchor.Left, anchor.Top)).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        area = new Rect(screen.Left / dpi.DpiScaleX, screen.Top / dpi.DpiScaleY,
                        screen.Width / dpi.DpiScaleX, screen.Height / dpi.DpiScaleY);
        anchorTop = anchor.Top / dpi.DpiScaleY;
        anchorBottom = anchor.Bottom / dpi.DpiScaleY;
        above = area.Bottom - anchorBottom < MaxHeight && anchorTop - area.Top > area.Bottom - anchorBottom;
        Left = Math.Max(area.Left, Math.Min(anchor.Left / dpi.DpiScaleX - 10, area.Right - Width));
        Fit();
    }

    /// <summary>Keeps the panel beside its anchor as it grows with the text.</summary>
    void Fit()
    {
        double top = above ? anchorTop - ActualHeight : anchorBottom;
        Top = Math.Max(area.Top, Math.Min(top, area.Bottom - ActualHeight));
    }

    void Window_SizeChanged(object sender, SizeChangedEventArgs e) => Fit();

    // ------------------------------------------------------------- writing

    /// <summary>Writes from the box: the text in writing and rewrite mode, the reply to the
    /// message in reply mode, where an empty box asks for a suggestion.</summary>
    async Task WriteAsync()
    {
        string text = InputBox.Text.Trim();
        if (mode != Mode.Reply && text.Length == 0) return;
        var language = Config.Current.OutputLanguage;
        var messages = mode == Mode.Reply
            ? ReplyPrompts.Reply(ctx.SelectedText!, text, tone, language)
            : OllamaClient.Messages(text, tone, language);

        writing?.Cancel();
        var cts = writing = new CancellationTokenSource();
        answer = "";
        UseButton.IsEnabled = CopyButton.IsEnabled = false;
        AnswerPanel.Visibility = Visibility.Visible;
        var result = await StreamAsync(messages, mode == Mode.Reply ? "reply" : "rewrite", AnswerText, cts.Token);
        if (result is null) return;
        answer = result;
        UseButton.IsEnabled = CopyButton.IsEnabled = answer.Length > 0;
    }

    /// <summary>The received message's meaning, in the explain language.</summary>
    async Task ExplainAsync()
    {
        var cts = explaining = new CancellationTokenSource();
        await StreamAsync(ReplyPrompts.Explain(ctx.SelectedText!, Config.Current.ExplainLanguage),
            "explain", MeaningText, cts.Token);
    }

    /// <summary>
    /// Streams an answer into a text block at a steady pace, then shows it cleaned. Null when it
    /// was stopped or failed; a failure is shown in the panel.
    /// </summary>
    async Task<string?> StreamAsync(List<object> messages, string kind, TextBlock into, CancellationToken ct)
    {
        var whole = new StringBuilder();
        var typewriter = new Typewriter(t => into.Text += t);
        into.Text = "";
        ShowError(null);
        try
        {
            await AI.StreamAsync(messages, t => { whole.Append(t); typewriter.Add(t); }, ct, kind);
            await typewriter.FinishAsync(ct);
            if (ct.IsCancellationRequested)
            {
                typewriter.Reset();
                return null;
            }
            return into.Text = OllamaClient.Clean(whole.ToString());
        }
        catch (Exception ex)
        {
            typewriter.Reset();
            if (!ct.IsCancellationRequested) ShowError(ex);
            return null;
        }
        finally
        {
            _ = RefreshMetersAsync();
        }
    }

    void ShowError(Exception? ex)
    {
        buyUrl = (ex as PlanException)?.BuyUrl;
        ErrorText.Text = ex is null ? "" : OllamaClient.Describe(ex);
        ErrorText.Visibility = ex is null ? Visibility.Collapsed : Visibility.Visible;
        BuyButton.Visibility = buyUrl is null ? Visibility.Collapsed : Visibility.Visible;
        if (ex is null) return;
        DebugLog.Write("panel error: " + ex.Message);
        if (ex.Message == Cloud.SignedOutMessage) Cloud.Forget();
    }

    // ------------------------------------------------------------- actions

    /// <summary>Use (and Ctrl+Enter): hides the panel and pastes the answer into the app, where
    /// it replaces a selection that is still selected there. The panel comes back with the
    /// answer when the clipboard could not be set.</summary>
    async Task UseAsync()
    {
        if (answer.Length == 0) return;
        string text = answer;
        ClosePanel();
        if (!await TextInserter.InsertAsync(text, ctx.Window)) { Show(); BringForward(); }
    }

    /// <summary>Copy (and Ctrl+Enter in reply mode): the reply goes on the clipboard. The panel
    /// stays open when the clipboard could not be set.</summary>
    void Copy()
    {
        if (answer.Length == 0) return;
        if (!ClipboardText.Set(answer)) return;
        ClosePanel();
    }

    async void Use_Click(object sender, RoutedEventArgs e) => await UseAsync();

    void Copy_Click(object sender, RoutedEventArgs e) => Copy();

    void Cancel_Click(object sender, RoutedEventArgs e) => ClosePanel();

    void Settings_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).OpenSettings();

    void Buy_Click(object sender, RoutedEventArgs e)
    {
        if (buyUrl is null) return;
        try { Process.Start(new ProcessStartInfo(buyUrl) { UseShellExecute = true }); }
        catch { }
    }

    void Tone_Checked(object sender, RoutedEventArgs e) =>
        tone = Enum.Parse<Tone>((string)((RadioButton)sender).Tag);

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control) return;
        e.Handled = true;
        if (mode == Mode.Reply) Copy();
        else _ = UseAsync();
    }

    void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // An open language menu takes its own Esc.
        if (e.Key == Key.Escape && !e.Handled) ClosePanel();
    }

    void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _ = WriteAsync();
        }
        else if (e.Key == Key.Tab)
        {
            e.Handled = true;
            var list = Languages();
            SetLanguage(list[(list.IndexOf(Config.Current.OutputLanguage) + 1) % list.Count]);
        }
    }

    void Input_TextChanged(object sender, TextChangedEventArgs e) =>
        InputHint.Visibility = InputBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    // ------------------------------------------------------------ language

    /// <summary>The enabled languages this build knows, English when there are none, as
    /// Config.OutputLanguage falls back.</summary>
    static List<OutputLanguage> Languages()
    {
        var list = Config.Current.EnabledLanguages
            .Where(id => OutputLanguage.All.Any(l => l.Id == id)).Select(OutputLanguage.Find).ToList();
        return list.Count > 0 ? list : [OutputLanguage.Find("en")];
    }

    void SetLanguage(OutputLanguage language)
    {
        Config.Current.OutputLanguageId = language.Id;
        Config.Current.Save();
        LanguageText.Text = language.Label;
    }

    void Language_Click(object sender, RoutedEventArgs e)
    {
        languageMenu.Items.Clear();
        var current = Config.Current.OutputLanguage;
        foreach (var language in Languages())
        {
            var item = new MenuItem { Header = language.Label, IsChecked = language == current };
            item.Click += (_, _) => SetLanguage(language);
            languageMenu.Items.Add(item);
        }
        languageMenu.PlacementTarget = LanguageButton;
        languageMenu.Placement = PlacementMode.Bottom;
        languageMenu.IsOpen = true;
    }

    // -------------------------------------------------------------- status

    /// <summary>The AI status line, mirrored from the tray.</summary>
    public void SetServerStatus(bool ok)
    {
        StatusDot.Fill = ok ? Ready : Down;
        StatusText.Text = Config.Current.ShortLabel + (ok ? "" : " · not connected");
        StatusRow.ToolTip = Config.Current.ActiveLabel;
    }

    /// <summary>The account's 5-hour and week meters; a failure leaves them as they were.</summary>
    async Task RefreshMetersAsync()
    {
        if (Config.Current.Provider != "account")
        {
            Meters.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            var info = await Cloud.MeAsync();
            SetMeter(FiveHourMeter, FiveHourFill, "5 hours", info.FiveHour);
            SetMeter(WeekMeter, WeekFill, "Week", info.Week);
            Meters.Visibility = Visibility.Visible;
        }
        catch { }
    }

    static void SetMeter(Border meter, Border fill, string title, Cloud.Limit limit)
    {
        fill.Width = meter.Width * limit.Fraction;
        fill.Background = new SolidColorBrush(Cloud.UsageColor(limit.Fraction));
        meter.ToolTip = Cloud.Hint(title, limit);
    }
}

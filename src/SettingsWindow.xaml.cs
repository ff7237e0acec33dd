/*
 * Shows the settings window, fills every control from Config.Current, and writes changes back to
 * it automatically. Control edits bubble up as routed events to one handler, which restarts a 500
 * ms timer; when the timer fires, SaveAll copies every field into the config and saves it.
 * RefreshAsync tests the chosen provider, and for the key-based providers it writes the typed
 * values into the config only for the length of the test. The shared refreshing flag makes SaveAll
 * wait until that test has finished. In the cloud build, CloudOnly hides provider choice, shows
 * the account and billing views, and loads billing data when the window opens.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace TelveDor;

public partial class SettingsWindow : Window
{
    static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(110, 110, 115));
    static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(47, 111, 235));
    /// <summary>
    /// Set from Cloud.Info in ShowSignedIn; it keeps the last value received, because calls without
    /// info leave it unchanged.
    /// </summary>
    string dashboardUrl = "";
    /// <summary>
    /// Static, so the last chosen tab carries over to the next SettingsWindow opened in the same
    /// process.
    /// </summary>
    static int lastTab;

    public SettingsWindow()
    {
        InitializeComponent();

        // All controls are filled here, before WatchForChanges attaches the change handlers, so
        // this initial filling does not start an automatic save.
        var c = Config.Current;
        GeminiKeyBox.Password = c.GeminiKey;
        // Only the exact model string selects item 1; any other stored value, including an empty
        // one, shows item 0.
        GeminiModelBox.SelectedIndex = c.GeminiModel == "gemini-3.8-flash" ? 1 : 0;
        ProviderOllama.Content = $"Office server ({c.Model})";
        GrokKeyBox.Password = c.GrokKey;
        GrokModelBox.Text = c.GrokModel;
        AccountUrlBox.Text = c.AccountUrl;
        AccountEmailBox.Text = c.AccountEmail;
        // Any non-empty stored token counts as signed in; RefreshAsync later checks it with the
        // server.
        ShowSignedIn(c.AccountToken.Length > 0);
        (c.Provider == "gemini" ? ProviderGemini : c.Provider == "grok" ? ProviderGrok :
            c.Provider == "account" ? ProviderAccount : (RadioButton)ProviderOllama).IsChecked = true;
        UrlBox.Text = c.OllamaUrl;
        ModelBox.Text = c.Model;
        OpenAtBox.SelectedIndex = c.OpenAt == "caret" ? 1 : 0;
        RestoreBox.IsChecked = c.RestoreClipboard;
        StartupBox.IsChecked = Startup.Enabled;

        foreach (var l in OutputLanguage.All)
            ExplainLanguageBox.Items.Add(new ComboBoxItem { Content = l.Label, Tag = l.Id });
        // FindIndex returns -1 when the stored language id is not in OutputLanguage.All, which
        // leaves the box with no selection.
        ExplainLanguageBox.SelectedIndex = Array.FindIndex(OutputLanguage.All, l => l.Id == c.ExplainLanguage.Id);

        foreach (var l in OutputLanguage.All)
        {
            // A separator goes before every switch except the first, so separators sit only
            // between rows.
            if (LanguageBoxes.Children.Count > 0) LanguageBoxes.Children.Add(Sep());
            LanguageBoxes.Children.Add(new CheckBox { Content = l.Label, Tag = l.Id, IsChecked = c.EnabledLanguages.Contains(l.Id), Style = (Style)FindResource("Switch") });
        }

        var v = typeof(App).Assembly.GetName().Version;
        VersionText.Text = v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";
        // The pattern matches only when UpdateChecker.Available is non-null, and it unpacks the
        // version and url; the update row stays hidden otherwise.
        if (UpdateChecker.Available is var (ver, url))
        {
            UpdateText.Text = $"SytaFen {ver} is available";
            UpdateRow.Visibility = Visibility.Visible;
        }

        BuildHelp();
        // CloudOnly runs before the tab is restored, because it is what makes the billing tab
        // visible.
        if (Config.IsCloudBuild) CloudOnly();
        // The saved tab is used only if it still exists and is visible, since a tab visible in one
        // build can be collapsed in the other; otherwise the first tab is shown.
        Tabs.SelectedIndex = lastTab < Tabs.Items.Count
            && ((TabItem)Tabs.Items[lastTab]).Visibility == Visibility.Visible ? lastTab : 0;
        if (Tabs.SelectedItem is TabItem t) Title = $"{t.Header} - SytaFen";
        // Loaded handlers run in the order they are added: this refresh first, then billing from
        // CloudOnly, then the ready flag from WatchForChanges.
        Loaded += async (_, _) => await RefreshAsync();
        // Must come last, after every control has its initial value.
        WatchForChanges();
    }

    /// <summary>
    /// Turns the window into the signed-in cloud account view: provider choice and manual server
    /// fields are hidden, and the account and billing views are shown.
    /// </summary>
    void CloudOnly()
    {
        foreach (UIElement e in new UIElement[] { ProviderLabel, ProviderRow, OllamaFields, GeminiFields,
                                                  GrokFields, AccountUrlCard, SignedOutPanel, ModelTip })
            e.Visibility = Visibility.Collapsed;
        AccountFields.Visibility = CloudAccountPanel.Visibility = Visibility.Visible;
        SignedInPanel.Visibility = Visibility.Collapsed;
        AccountNote.Text = "Your text isn't saved.";
        CheckRow.Visibility = Visibility.Collapsed;
        AccountTab.Header = "Account";
        AccountTab.Tag = "\uE77B";
        BillingTab.Visibility = Visibility.Visible;
        // With IsCloudBuild set, this goes to ShowCloudAccount with no info, so placeholders
        // appear until Cloud.MeAsync answers.
        ShowSignedIn(true);
        Loaded += async (_, _) => await LoadBillingAsync();
    }

    bool IsGemini => ProviderGemini.IsChecked == true;
    bool IsGrok => ProviderGrok.IsChecked == true;
    bool IsAccount => ProviderAccount.IsChecked == true;
    /// <summary>
    /// Checks the radio buttons in a fixed order, and falls back to "ollama" when none of the other
    /// three is checked.
    /// </summary>
    string SelectedProvider => IsGemini ? "gemini" : IsGrok ? "grok" : IsAccount ? "account" : "ollama";

    void Provider_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can arrive before all four panels are assigned, so the handler does
        // nothing until all of them exist.
        if (OllamaFields == null || GeminiFields == null || GrokFields == null || AccountFields == null)
            return;
        AccountFields.Visibility = IsAccount ? Visibility.Visible : Visibility.Collapsed;
        OllamaFields.Visibility = SelectedProvider == "ollama" ? Visibility.Visible : Visibility.Collapsed;
        GeminiFields.Visibility = IsGemini ? Visibility.Visible : Visibility.Collapsed;
        GrokFields.Visibility = IsGrok ? Visibility.Visible : Visibility.Collapsed;
        // Resets the status line, because an earlier check result belongs to the previous
        // provider.
        StatusText.Text = "Connection";
    }

    /// <summary>
    /// In the regular build this switches between the sign-in form and the signed-in summary; in
    /// the cloud build it hands off to ShowCloudAccount.
    /// </summary>
    void ShowSignedIn(bool signedIn, Cloud.Info? info = null)
    {
        if (info != null) dashboardUrl = info.DashboardUrl;
        if (Config.IsCloudBuild)
        {
            ShowCloudAccount(info);
            return;
        }
        SignedOutPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedInText.Text = "Signed in as " + Config.Current.AccountEmail;
        // For example, plan Pro ending 5 March 2025 gives "Pro plan, until 5 Mar 2025", with usage
        // text on a second line only when there is some.
        PlanText.Text = info == null ? "" :
            $"{info.PlanName} plan, until {info.PeriodEnd:d MMM yyyy}" +
            (info.UsageText.Length > 0 ? "\n" + info.UsageText : "");
    }

    void ShowCloudAccount(Cloud.Info? info)
    {
        SignedOutPanel.Visibility = SignedInPanel.Visibility = Visibility.Collapsed;

        // Uses the email from the server when it is non-empty, and the stored account email
        // otherwise.
        var email = info?.Email is { Length: > 0 } e ? e : Config.Current.AccountEmail;
        var name = info?.Name ?? "";
        // With a name, the name is the main line and the email the second line; without one, the
        // email takes the main line and the second line is hidden.
        NameText.Text = name.Length > 0 ? name : email;
        EmailText.Text = name.Length > 0 ? email : "";
        EmailText.Visibility = name.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The avatar shows the first character of the displayed name, upper-cased, or nothing when
        // the name is empty.
        AvatarText.Text = NameText.Text.Length > 0 ? NameText.Text[..1].ToUpperInvariant() : "";
        PlanPillText.Text = info?.PlanName is { Length: > 0 } plan ? plan : "—";
        ManageButton.IsEnabled = info != null;

        // The period row appears only for a non-free state with no server message and an end time
        // still in the future.
        bool planActive = info != null && info.State != "free"
                                       && info.Message.Length == 0 && info.PeriodEnd > DateTime.Now;
        PeriodRow.Visibility = planActive ? Visibility.Visible : Visibility.Collapsed;
        if (planActive)
        {
            PeriodLabel.Text = info!.State == "trial" ? "Free trial until" : "Renews or ends";
            PeriodText.Text = info.PeriodEnd.ToString("d MMM yyyy");
        }

        var message = info?.Message ?? "";
        AccountMessage.Text = message;
        AccountMessage.Visibility = message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // With no info, both bars get Cloud.Limit.Empty, so they show Cloud.Limit.Empty's fraction
        // and a reset time of "Not started" whenever it has none.
        SetBar(FiveHourUsed, FiveHourLeft, FiveHourFill, FiveHourReset, FiveHourPct,
               info?.FiveHour ?? Cloud.Limit.Empty);
        SetBar(WeekUsed, WeekLeft, WeekFill, WeekReset, WeekPct, info?.Week ?? Cloud.Limit.Empty);
    }

    /// <summary>
    /// Draws a usage bar as two star-sized grid columns. For example, Fraction 0.3 gives widths
    /// 0.3* and 0.7*, the text "30% used", and a fill colour chosen by Cloud.UsageColor.
    /// </summary>
    static void SetBar(ColumnDefinition used, ColumnDefinition left, Border fill,
                       TextBlock reset, TextBlock pct, Cloud.Limit l)
    {
        used.Width = new GridLength(l.Fraction, GridUnitType.Star);
        left.Width = new GridLength(1 - l.Fraction, GridUnitType.Star);
        fill.Background = new SolidColorBrush(Cloud.UsageColor(l.Fraction));
        // Math.Round rounds halves to even, so 0.125 shows as "12% used".
        pct.Text = $"{Math.Round(l.Fraction * 100):0}% used";
        // At or over the limit the reset time reads as "Back at"; below it, as "Resets".
        reset.Text = !l.ResetsAt.HasValue ? "Not started"
            : (l.Fraction >= 1 ? "Back at " : "Resets ") + Cloud.Clock(l.ResetsAt.Value);
    }

    async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        var email = AccountEmailBox.Text.Trim();
        // The only email check is for an '@'; anything else is left to the server.
        if (!email.Contains('@')) { StatusText.Text = "Enter your email"; return; }

        // The account address is written into the config before the request, with any trailing
        // slashes removed.
        Config.Current.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        SendCodeButton.IsEnabled = false;
        StatusText.Text = "Sending…";
        try
        {
            // The server's reply text is shown as the status; ShowCodeStep runs only if the call
            // does not throw.
            StatusText.Text = await Cloud.SendCodeAsync(email);
            ShowCodeStep(true);
            CodeBox.Focus();
        }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
        finally { SendCodeButton.IsEnabled = true; }
    }

    void ChangeEmail_Click(object sender, RoutedEventArgs e) => ShowCodeStep(false);

    /// <summary>
    /// Switches between entering an email and entering the code. The email box is locked while a
    /// code is pending, and the code is cleared when going back.
    /// </summary>
    void ShowCodeStep(bool on)
    {
        CodePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        SendCodeRow.Visibility = SendCodeHint.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        AccountEmailBox.IsEnabled = !on;
        if (!on) CodeBox.Text = "";
    }

    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = AccountEmailBox.Text.Trim();
        // Keeps digits only, so "123 456" becomes "123456"; exactly six digits are needed to
        // continue.
        var code = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6) { StatusText.Text = "Enter the 6-digit code from the email"; return; }

        Config.Current.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        SignInButton.IsEnabled = false;
        StatusText.Text = "Signing in…";
        try
        {
            var info = await Cloud.SignInAsync(email, code);
            ShowCodeStep(false);
            ShowSignedIn(true, info);
            StatusText.Text = "✓ Signed in";
        }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
        finally { SignInButton.IsEnabled = true; }
    }

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        await Cloud.SignOutAsync();
        // In the cloud build the form is left as it is after sign-out.
        if (Config.IsCloudBuild) return;
        ShowSignedIn(false);
        StatusText.Text = "Signed out";
    }

    /// <summary>
    /// Opens a page under the typed website address in the default browser. The address must parse
    /// as absolute with a scheme starting "http", which covers http and https. Launch errors are
    /// ignored.
    /// </summary>
    void OpenWebsite(string path)
    {
        var baseUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var u) || !u.Scheme.StartsWith("http"))
        { StatusText.Text = "Enter the SytaFen website address first"; return; }
        try
        {
            Process.Start(new ProcessStartInfo(baseUrl + "/" + path) { UseShellExecute = true });
        }
        catch { }
    }

    void CreateAccount_Click(object sender, RoutedEventArgs e) => OpenWebsite("signup");

    void Dashboard_Click(object sender, RoutedEventArgs e)
    {
        if (Config.IsCloudBuild) OpenSignedIn("/dashboard");
        else OpenWebsite("dashboard");
    }

    /// <summary>
    /// async void so it can be used directly from click handlers; failures are shown in the status
    /// line instead of being thrown.
    /// </summary>
    async void OpenSignedIn(string path)
    {
        try
        {
            await Cloud.OpenWebsiteAsync(path);
        }
        catch (Exception ex) { StatusText.Text = OllamaClient.Describe(ex); }
    }

    // ── Billing tab ──────────────────────────────────────────────────────────

    static string Tk(int n) => n.ToString("N0") + " Tk";

    static TextBlock Label(string text, double size = 13, bool bold = false, Brush? fg = null) => new()
    {
        Text = text, FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = fg ?? SystemColors.ControlTextBrush,
        TextWrapping = TextWrapping.Wrap
    };

    TextBlock Header(string text, bool first = false)
    {
        var header = new TextBlock { Text = text, Style = (Style)FindResource("Header") };
        if (first) header.Margin = new Thickness(6, 0, 0, 8);
        return header;
    }

    TextBlock Footer(string text) => new() { Text = text, Style = (Style)FindResource("Footer") };

    Border Sep() => new() { Style = (Style)FindResource("Sep") };

    /// <summary>
    /// Creates a small rounded label. The background is the same colour at alpha 38 out of 255,
    /// about 15% opacity, and the text is the full colour.
    /// </summary>
    static Border Pill(string text, Color color) => new()
    {
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(7, 1, 7, 1),
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Right,
        Background = new SolidColorBrush(Color.FromArgb(38, color.R, color.G, color.B)),
        Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold,
                                Foreground = new SolidColorBrush(color) }
    };

    Border Card(UIElement child, Thickness? padding = null)
    {
        var b = new Border { Style = (Style)FindResource("Card"), Child = child };
        if (padding is { } p) b.Padding = p;
        return b;
    }

    /// <summary>
    /// A signed-out reply clears the session through Cloud.Forget and leaves the panel as it is;
    /// any other failure replaces the panel with the error text.
    /// </summary>
    async Task LoadBillingAsync()
    {
        try { ShowBilling(await Cloud.BillingAsync()); }
        catch (Exception ex) when (ex.Message == Cloud.SignedOutMessage)
        { Cloud.Forget(); return; }
        catch (Exception ex)
        {
            BillingPanel.Children.Clear();
            BillingPanel.Children.Add(Label(OllamaClient.Describe(ex), 12, fg: Brushes.Firebrick));
        }
    }

    /// <summary>
    /// Rebuilds the whole billing panel each time: a current plan card, an upgrade list when plans
    /// are offered, and the payment history.
    /// </summary>
    void ShowBilling(Cloud.BillingInfo b)
    {
        var panel = BillingPanel.Children;
        panel.Clear();

        panel.Add(Header("Current plan", first: true));
        var card = new StackPanel();
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        nameRow.Children.Add(Label(b.PlanName, 17, true));
        // Only the trial, business and free states get a badge; any other state shows the plan
        // name alone.
        var badge = b.State switch { "trial" => "Trial", "business" => "Team", "free" => "Free", _ => "" };
        if (badge.Length > 0) nameRow.Children.Add(Pill(badge, Color.FromRgb(47, 111, 235)));
        card.Children.Add(nameRow);
        // The detail text depends on the state; for unknown or free states the server message is
        // shown, and a default prompt when there is no message.
        var detail = b.State switch
        {
            "trial" => b.Ends is { } e ? $"Free trial until {e:d MMM yyyy}. Choose a plan to keep writing after that." : "Free trial",
            "business" => $"Your team {b.Team} pays for this seat. Your team owner manages billing.",
            "active" => b.Ends is { } e ? $"Until {e:d MMM yyyy}. Renew early and the new days are added on top." : "",
            _ => b.Message.Length > 0 ? b.Message : "Choose a plan below to write more."
        };
        // An active plan with no end date gives an empty detail, so no line is added.
        if (detail.Length > 0) card.Children.Add(Label(detail, 12, fg: Gray));
        panel.Add(Card(card, new Thickness(14, 12, 14, 12)));

        if (b.Plans.Count > 0)
        {
            // The header reads "Change plan" only for an active plan and "Upgrade" otherwise.
            panel.Add(Header(b.State == "active" ? "Change plan" : "Upgrade"));
            var planList = new StackPanel();
            foreach (var p in b.Plans)
            {
                if (planList.Children.Count > 0) planList.Children.Add(Sep());
                var row = new DockPanel { Style = (Style)FindResource("Row") };
                var pay = new Button { Content = p.Current ? "Renew…" : "Choose…" };
                var path = p.Path;
                // Each button opens its own plan's path in a signed-in browser session.
                pay.Click += (_, _) => OpenSignedIn(path);
                DockPanel.SetDock(pay, Dock.Right);
                row.Children.Add(pay);
                var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 12, 8) };
                mid.Children.Add(Label(p.Name + (p.Current ? " (your plan)" : "")));
                // For example, monthly 500 and yearly 5000 with a discount of 17 gives "500 Tk /
                // month · 5,000 Tk / year · save 17%".
                mid.Children.Add(Label($"{Tk(p.Monthly)} / month · {Tk(p.Yearly)} / year" +
                                      (p.YearlyDiscount > 0 ? $" · save {p.YearlyDiscount}%" : ""),
                                      11.5, fg: Gray));
                row.Children.Add(mid);
                planList.Children.Add(row);
            }
            panel.Add(Card(planList));
            panel.Add(Footer("Payment opens on the SytaFen website (bKash / Nagad). The plan starts once the payment is confirmed."));
        }

        var paymentsHeader = new DockPanel();
        var link = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom,
                                   Margin = new Thickness(0, 0, 6, 8) };
        var website = new Hyperlink(new Run("All on the website")) { Foreground = Accent };
        website.Click += (_, _) => OpenSignedIn("/dashboard");
        link.Inlines.Add(website);
        // The link is docked right before the header is added, so the header fills what is left of
        // the row.
        DockPanel.SetDock(link, Dock.Right);
        paymentsHeader.Children.Add(link);
        paymentsHeader.Children.Add(Header("Payments"));
        panel.Add(paymentsHeader);

        // With no payments, a placeholder card is added and the method ends here.
        if (b.Payments.Count == 0)
        {
            panel.Add(Card(Label("No payments yet.", 13, fg: Gray), new Thickness(14, 12, 14, 12)));
            return;
        }
        var paymentList = new StackPanel();
        foreach (var p in b.Payments)
        {
            if (paymentList.Children.Count > 0) paymentList.Children.Add(Sep());
            var row = new DockPanel { Margin = new Thickness(0, 9, 0, 9) };
            var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(new TextBlock { Text = Tk(p.Amount), FontWeight = FontWeights.SemiBold,
                                                HorizontalAlignment = HorizontalAlignment.Right });
            // Known statuses map to a fixed label and colour; an unknown status is shown as its
            // raw text in gray.
            var (label, color) = p.Status switch
            {
                "approved" => ("Paid", Color.FromRgb(30, 158, 80)),
                "pending"  => ("Checking", Color.FromRgb(227, 139, 0)),
                "rejected" => ("Not accepted", Color.FromRgb(217, 48, 37)),
                _          => (p.Status, Colors.Gray)
            };
            // The pill just added is the last child; its margin is replaced so it sits under the
            // amount instead of using Pill's left margin.
            right.Children.Add(Pill(label, color));
            ((Border)right.Children[^1]).Margin = new Thickness(0, 3, 0, 0);
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);

            var left = new StackPanel();
            // For example, plan Pro, detail empty and yearly gives "Pro · Yearly".
            left.Children.Add(Label(p.Plan + (p.What.Length > 0 ? " · " + p.What : "") +
                                   (p.Yearly ? " · Yearly" : " · Monthly")));
            left.Children.Add(Label($"{p.Date:d MMM yyyy}" +
                (p.Ends is { } e ? $" · until {e:d MMM yyyy}" : ""), 11.5, fg: Gray));
            row.Children.Add(left);
            paymentList.Children.Add(row);
        }
        panel.Add(Card(paymentList));
    }

    void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from combo boxes inside the tabs, so only events raised
        // by Tabs itself are handled.
        if (e.Source != Tabs) return;
        if (Tabs.SelectedItem is TabItem t)
        {
            Title = $"{t.Header} - SytaFen";
            lastTab = Tabs.SelectedIndex;
        }
    }

    /// <summary>
    /// Fills the help tab with numbered steps and two groups of tips.
    /// </summary>
    void BuildHelp()
    {
        string[] steps =
        {
            "Click in any text box: a chat, an email or a document.",
            "Tap Ctrl twice quickly. The SytaFen panel opens.",
            "Type what you want to say in Banglish, Bangla or English, then press Enter.",
            "Press Ctrl + Enter (or click Use) to paste the result into the text box."
        };
        // The badge shows i + 1, so the steps are numbered from 1.
        for (int i = 0; i < steps.Length; i++)
        {
            if (i > 0) HelpSteps.Children.Add(Sep());
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 10) };
            var badge = new Grid { Width = 22, Height = 22, Margin = new Thickness(0, 0, 10, 0),
                                   VerticalAlignment = VerticalAlignment.Top };
            badge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = Accent });
            badge.Children.Add(new TextBlock { Text = (i + 1).ToString(), Foreground = Brushes.White,
                                               FontWeight = FontWeights.SemiBold, FontSize = 12,
                                               HorizontalAlignment = HorizontalAlignment.Center,
                                               VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            row.Children.Add(new TextBlock { Text = steps[i], TextWrapping = TextWrapping.Wrap,
                                             VerticalAlignment = VerticalAlignment.Center });
            HelpSteps.Children.Add(row);
        }
        Tips(HelpMore,
            ("\uE70F", "Rewrite your text", "Select your own text and tap Ctrl Ctrl. Use replaces the selection with the new text."),
            ("\uE8BD", "Understand and reply", "Select a message someone sent you and tap Ctrl Ctrl to see its meaning. Type your reply idea, or press Enter with an empty box for a suggested reply. Copy puts it on the clipboard; paste it with Ctrl + V."),
            ("\uE8D2", "Tone and language", "Formal, Friendly and Short change the tone. Pick the output language from the globe menu in the panel."));
        Tips(HelpTips,
            ("\uE7F4", "Find SytaFen in the system tray", "SytaFen runs in the tray at the bottom right of the taskbar (under ^). Right-click its icon for Settings and Quit."),
            ("\uE711", "Close the panel", "Press Esc from any app, or click Cancel. Tap Ctrl Ctrl again to bring the open panel back."),
            ("\uE7BA", "Warning icon in the tray", "The AI can't be reached. Check your internet connection."));
    }

    /// <summary>
    /// Adds one row per (icon, title, body) tuple, with separators between rows, including rows
    /// already in the panel.
    /// </summary>
    void Tips(Panel into, params (string Icon, string Title, string Body)[] tips)
    {
        foreach (var (icon, title, body) in tips)
        {
            if (into.Children.Count > 0) into.Children.Add(Sep());
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 10) };
            var glyph = new TextBlock { Text = icon, FontFamily = (FontFamily)FindResource("Icons"),
                                        FontSize = 16, Foreground = Accent,
                                        Width = 22, Margin = new Thickness(0, 1, 10, 0),
                                        VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = body, Style = (Style)FindResource("Caption"), FontSize = 12 });
            row.Children.Add(text);
            into.Children.Add(row);
        }
    }

    async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        UpdateText.Text = "Downloading… SytaFen restarts by itself.";
        // The button is disabled until the install call returns, so a second click cannot start
        // another install.
        await ((App)Application.Current).InstallUpdateAsync();
        UpdateButton.IsEnabled = true;
    }

    void Guide_Click(object sender, RoutedEventArgs e)
    {
        var baseUrl = Config.Current.AccountUrl.Trim().TrimEnd('/');
        // When the stored address does not start with "http", the fixed default address is used.
        if (!baseUrl.StartsWith("http")) baseUrl = "https://writing-assistant.example";
        try { Process.Start(new ProcessStartInfo(baseUrl + "/guide") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Sets the refreshing flag for the whole check, because RefreshCoreAsync temporarily writes
    /// into Config.Current; SaveAll waits until the flag is clear.
    /// </summary>
    async Task RefreshAsync()
    {
        refreshing = true;
        try { await RefreshCoreAsync(); }
        finally { refreshing = false; }
    }

    async Task RefreshCoreAsync()
    {
        if (IsAccount)
        {
            // The typed address is stored before the token check, so the status message reflects
            // what is in the box.
            Config.Current.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
            if (Config.Current.AccountToken.Length == 0)
            {
                StatusText.Text = Config.Current.AccountUrl.Length == 0
                    ? "Enter the website address and sign in"
                    : "Sign in with your SytaFen account";
                return;
            }
            try
            {
                // On success, the returned account info updates the signed-in view.
                var info = await Cloud.MeAsync();
                ShowSignedIn(true, info);
                StatusText.Text = Config.IsCloudBuild ? "" : "✓ Connected";
            }
            catch (Exception ex)
            {
                // Signed-out is recognised by Cloud.SignedOutMessage. In the cloud build Cloud.Forget
                // handles it and no status is shown. Otherwise the token is cleared and saved, and
                // the sign-in form comes back.
                if (ex.Message == Cloud.SignedOutMessage)
                {
                    if (Config.IsCloudBuild) { Cloud.Forget(); return; }
                    Config.Current.AccountToken = "";
                    Config.Current.Save();
                    ShowSignedIn(false);
                }
                StatusText.Text = OllamaClient.Describe(ex);
            }
            return;
        }
        if (IsGemini)
        {
            var c = Config.Current;
            // The current provider, key and model are saved so the test can use the typed values
            // and then put the config back.
            var (prev, prevKey, prevModel) = (c.Provider, c.GeminiKey, c.GeminiModel);
            c.Provider = "gemini";
            c.GeminiKey = GeminiKeyBox.Password.Trim();
            // If no model item with a string Tag is selected, the previous model is kept.
            c.GeminiModel = (GeminiModelBox.SelectedItem as ComboBoxItem)?.Tag as string ?? prevModel;
            // An empty key skips the network call; otherwise the result of IsReachableAsync sets
            // the message.
            StatusText.Text = c.GeminiKey.Length == 0 ? "Enter an API key"
                : await CloudClient.Gemini.IsReachableAsync() ? "✓ Gemini connected"
                : "Check the key or your internet connection";
            (c.Provider, c.GeminiKey, c.GeminiModel) = (prev, prevKey, prevModel);
            return;
        }
        if (IsGrok)
        {
            var c = Config.Current;
            // Unlike the gemini branch, Provider is not changed here; only the key and model are
            // swapped for the test.
            var (prevKey, prevModel) = (c.GrokKey, c.GrokModel);
            c.GrokKey = GrokKeyBox.Password.Trim();
            // A blank model box keeps the stored model for the test.
            c.GrokModel = GrokModelBox.Text.Trim().Length > 0 ? GrokModelBox.Text.Trim() : prevModel;
            StatusText.Text = c.GrokKey.Length == 0 ? "Enter an API key"
                : await CloudClient.Grok.IsReachableAsync() ? "✓ Grok connected"
                : "Check the key, credits or internet connection";
            (c.GrokKey, c.GrokModel) = (prevKey, prevModel);
            return;
        }
        // The URL is written into the config and is not restored afterwards.
        Config.Current.OllamaUrl = UrlBox.Text.Trim();
        // The typed model is kept, because replacing ItemsSource can change the editable box's
        // text.
        var previous = ModelBox.Text;
        try
        {
            var models = await OllamaClient.InstalledModelsAsync();
            ModelBox.ItemsSource = models;
            ModelBox.Text = previous;
            // An empty model list counts as a successful connection with nothing installed, and
            // the status says so.
            StatusText.Text = models.Count == 0
                ? "No models installed. Run ollama pull gemma3:12b"
                : "✓ Ollama connected";
        }
        catch (Exception ex)
        {
            // On failure the list is cleared, but the typed model name is kept.
            ModelBox.ItemsSource = null;
            ModelBox.Text = previous;
            StatusText.Text = OllamaClient.Describe(ex);
        }
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    // Save as you change things, after a short pause while typing.
    readonly System.Windows.Threading.DispatcherTimer saveTimer =
        new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// refreshing is true while RefreshAsync runs; ready becomes true once the window has loaded
    /// and the dispatcher is idle.
    /// </summary>
    bool refreshing, ready;

    /// <summary>
    /// Listens on the window for checkbox, selection, text and password changes from any child, so
    /// each control does not need its own handler.
    /// </summary>
    void WatchForChanges()
    {
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); SaveAll(); };
        AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(Changed));
        AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(Changed));
        AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(Changed));
        AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(Changed));
        AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(Changed));
        // If a save is still pending when the window closes, it runs immediately.
        Closing += (_, _) => { if (saveTimer.IsEnabled) { saveTimer.Stop(); SaveAll(); } };
        // Setting ready at ApplicationIdle lets the changes made by loading and the first refresh
        // pass before automatic saving starts.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => ready = true, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Each change restarts the timer, so a save happens only after 500 ms without further changes.
    /// </summary>
    void Changed(object s, RoutedEventArgs e)
    {
        if (!ready) return;
        saveTimer.Stop();
        saveTimer.Start();
    }

    void SaveAll()
    {
        // During a refresh the config holds temporary test values, so the save is retried one
        // timer interval later.
        if (refreshing)
        {
            saveTimer.Start();
            return;
        }
        var c = Config.Current;
        c.OllamaUrl = UrlBox.Text.Trim();
        // A blank model box keeps the stored model; the Grok model below follows the same rule.
        if (ModelBox.Text.Trim().Length > 0) c.Model = ModelBox.Text.Trim();
        c.Provider = SelectedProvider;
        c.AccountUrl = AccountUrlBox.Text.Trim().TrimEnd('/');
        c.GrokKey = GrokKeyBox.Password.Trim();
        if (GrokModelBox.Text.Trim().Length > 0) c.GrokModel = GrokModelBox.Text.Trim();
        c.GeminiKey = GeminiKeyBox.Password.Trim();
        c.GeminiModel = (GeminiModelBox.SelectedItem as ComboBoxItem)?.Tag as string ?? c.GeminiModel;
        // With no tagged item selected, the open position falls back to "mouse".
        c.OpenAt = (OpenAtBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "mouse";
        c.RestoreClipboard = RestoreBox.IsChecked == true;
        if ((ExplainLanguageBox.SelectedItem as ComboBoxItem)?.Tag is string tag) c.ExplainLanguageId = tag;
        var languages = new System.Collections.Generic.List<string>();
        foreach (var cb in LanguageBoxes.Children.OfType<CheckBox>())
            if (cb.IsChecked == true && cb.Tag is string id) languages.Add(id);
        // At least one language stays enabled; if every switch is off, "en" is saved.
        c.EnabledLanguages = languages.Count > 0 ? languages : new() { "en" };
        c.Save();
        // Errors from changing the startup setting are ignored, so the rest of the save still
        // takes effect.
        try { Startup.Enabled = StartupBox.IsChecked == true; } catch { }
        ((App)Application.Current).RefreshStatusAsync();
    }
}

/*
 * Runs a two-step email sign-in. The email step calls Cloud.StartSignInAsync, then the window
 * switches to a code step. There, a typed six-digit code goes to Cloud.SignInAsync, and if a link
 * key came back, a background Cloud.WaitForLinkAsync runs alongside. The busy flag is shared by
 * sending and signing in, so only one request runs at a time. ShowSignedIn is the public way to
 * jump to the done step, and errors from either call are shown in the message line instead of
 * escaping.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelveDor;

/// <summary>Email → 6-digit code or the emailed sign-in link. No password to remember.</summary>
public partial class SignInWindow : Window
{
    /// <summary>
    /// Set for the length of one SendCodeAsync or SignInAsync call; a click or a sixth digit while
    /// it is set is ignored.
    /// </summary>
    bool busy;
    /// <summary>
    /// Token source of the current link wait; null when none has started or after StopWaiting.
    /// </summary>
    CancellationTokenSource? wait;

    public SignInWindow()
    {
        InitializeComponent();
        // Prefills the account email already in config.
        EmailBox.Text = Config.Current.AccountEmail;

        // Show first, then focus: focusing before the window is shown can land
        // in the caller's window underneath.
        Loaded += (_, _) =>
        {
            EmailBox.Focus();
            EmailBox.SelectAll();
        };
    }

    /// <summary>
    /// Trimmed on every read, so trailing spaces never reach the checks or the server.
    /// </summary>
    string Email => EmailBox.Text.Trim();

    void Say(string text, bool error)
    {
        MessageText.Text = text;
        MessageText.Foreground = error ? Brushes.Firebrick : Brushes.Gray;
        // An empty string hides the line, which is how callers clear an old message.
        MessageText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    async void Continue_Click(object sender, RoutedEventArgs e) => await SendCodeAsync();
    async void Resend_Click(object sender, RoutedEventArgs e) => await SendCodeAsync();

    async Task SendCodeAsync()
    {
        if (busy) return;
        if (!Email.Contains('@') || !Email.Split('@').Last().Contains('.'))
        {
            Say("Enter your email address.", true);
            return;
        }

        busy = true;
        ContinueButton.IsEnabled = false;
        ContinueButton.Content = "Sending…";
        Say("", false);

        try
        {
            // Only the second tuple element is used; a null link means no background wait, and the
            // code step is shown either way.
            var (_, link) = await Cloud.StartSignInAsync(Email);

            if (link != null)
            {
                StartWaiting(link);
            }

            EmailStep.Visibility = Visibility.Collapsed;
            CodeStep.Visibility = Visibility.Visible;
            TitleText.Text = "Check your email";
            SubText.Text = $"Click the sign-in link we sent to {Email}, " +
                           "or type the 6-digit code from the email.";
            // Moves Enter from Continue to the Sign in button for the code step.
            SignInButton.IsDefault = true;
            CodeBox.Text = "";
            CodeBox.Focus();
        }
        catch (Exception ex)
        {
            Say(OllamaClient.Describe(ex), true);
        }
        finally
        {
            // Reset in finally so a failed send leaves the email step usable again.
            busy = false;
            ContinueButton.IsEnabled = true;
            ContinueButton.Content = "Continue with email";
        }
    }

    async void StartWaiting(string key)
    {
        // Any earlier wait is cancelled first, so a Resend never leaves two waits running.
        wait?.Cancel();
        var mine = wait = new CancellationTokenSource();
        WaitingText.Visibility = Visibility.Visible;

        try
        {
            await Cloud.WaitForLinkAsync(key, mine.Token);
        }
        catch (Exception ex)
        {
            // Errors from a cancelled wait are expected, since the user moved on, and are not
            // shown.
            if (!mine.IsCancellationRequested) Say(OllamaClient.Describe(ex), true);
        }

        // Only the newest wait hides the indicator; an older wait ending after a Resend must not
        // hide the newer one's text.
        if (wait == mine) WaitingText.Visibility = Visibility.Collapsed;
    }

    void StopWaiting()
    {
        wait?.Cancel();
        // With the field cleared, no earlier wait matches its own source any more, so none of them
        // touches the indicator later.
        wait = null;
        WaitingText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Called when the link was used while this window was open: the code box
    /// would be a lie, so swap to the success screen instead of asking again.
    /// </summary>
    public void ShowSignedIn()
    {
        EmailStep.Visibility = Visibility.Collapsed;
        CodeStep.Visibility = Visibility.Collapsed;
        DoneStep.Visibility = Visibility.Visible;
        TitleText.Text = "You're signed in";
        SubText.Text = Config.Current.AccountEmail;
        Say("", false);

        // Topmost, Show, un-minimize and Activate together bring the window forward even if it was
        // hidden or minimized when the link was used.
        Topmost = true;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void Done_Click(object sender, RoutedEventArgs e) => Close();

    void OtherEmail_Click(object sender, RoutedEventArgs e)
    {
        // Cancels the link wait for the old address before returning to the email step.
        StopWaiting();
        CodeStep.Visibility = Visibility.Collapsed;
        EmailStep.Visibility = Visibility.Visible;
        TitleText.Text = "Sign in to EkushAi";
        SubText.Text = "Type your email. We'll send you a sign-in link, no password needed.";
        ContinueButton.IsDefault = true;
        Say("", false);
        EmailBox.Focus();
    }

    void Code_Changed(object sender, TextChangedEventArgs e)
    {
        // Digits only, and verify as soon as all six are in: no button needed.
        var digits = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        // Setting Text raises TextChanged again, so this pass returns and the re-entered call
        // handles the cleaned digits: pasting "123 456" becomes "123456", and that second call
        // starts sign-in.
        if (digits != CodeBox.Text)
        {
            CodeBox.Text = digits;
            CodeBox.CaretIndex = digits.Length;
            return;
        }
        // Started without awaiting; SignInAsync shows its own errors, and busy stops the button
        // from starting a second attempt.
        if (digits.Length == 6) _ = SignInAsync();
    }

    async void SignIn_Click(object sender, RoutedEventArgs e) => await SignInAsync();

    async Task SignInAsync()
    {
        var code = CodeBox.Text;
        if (busy) return;
        // Catches a Sign in click with fewer than six digits typed.
        if (code.Length != 6)
        {
            Say("Enter the 6-digit code from the email.", true);
            return;
        }

        busy = true;
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in…";
        Say("", false);

        try
        {
            await Cloud.SignInAsync(Email, code);
            // The link wait is no longer needed once the code worked.
            StopWaiting();
        }
        catch (Exception ex)
        {
            Say(OllamaClient.Describe(ex), true);
            // A wrong code is cleared so the next six digits start a fresh attempt through
            // Code_Changed.
            CodeBox.Text = "";
            CodeBox.Focus();
        }
        finally
        {
            busy = false;
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign in";
        }
    }
}

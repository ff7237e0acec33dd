using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TelveDor;

/// <summary>
/// The lifetime of EkushAi. Press Ctrl twice anywhere a cursor is,
/// dictate or use the assistant in any app, paste the answer where the cursor was.
/// Everything lives in a small tray icon; there are no windows on the taskbar.
/// </summary>
public partial class App : Application
{
    private Mutex? single;
    private HotkeyMonitor hotkey = null!;
    private TrayIcon tray = null!;
    private ChatWindow panel = null!;
    private SettingsWindow? settings;
    private SignInWindow? signIn;
    private DispatcherTimer statusTimer = null!;

    /// <summary>Second run, Windows Startup entry, first run after install, or an update, with no console.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Setup runs before the single-instance check, so it works while the app is already open.
        if (Installer.ShouldInstall(e.Args))
        {
            string? installError = Installer.Run();
            if (installError is not null)
            {
                MessageBox.Show($"EkushAi couldn't be installed: {installError}\n\nQuit EkushAi from the tray icon and try again.",
                    "EkushAi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Shutdown();    // installing picks up where this closes; a failed install just exits
            return;
        }

        // The named mutex is created already owned, and the Local\ prefix scopes it to this
        // Windows session. Any later launch in the same session sees first as false and exits. The
        // field keeps the mutex alive until OnExit disposes it.
        single = new Mutex(true, @"Local\TelveDor.SingleInstance", out bool first);
        if (!first) { Shutdown(); return; }

        panel = new ChatWindow();
        FocusTracker.Warm();
        // The tray's open action uses the same sign-in gate as Ctrl Ctrl, so neither path shows
        // the panel while signed out.
        tray = new TrayIcon(
            () => { if (Config.Current.NeedsSignIn) ShowSignIn(); else panel.ShowPanel(FocusTracker.FromMouse()); },
            OpenSettings,
            Shutdown,
            ShowSignIn);
        tray.onAIChange = () => _ = RefreshStatusAsync();

        hotkey = new HotkeyMonitor(() => { if (Config.Current.NeedsSignIn) ShowSignIn(); else panel.Toggle(); })
        {
            OnEscape = panel.CloseFromOutsideEsc
        };
        // A failed hook isn't fatal. The tray still opens the panel, so startup carries on and
        // only reports the failure.
        if (!hotkey.Start())
        {
            Notify("Couldn't enable the Ctrl Ctrl shortcut. Open EkushAi from the tray icon.");
        }

        // Signing in or out happens in whichever window is open, so both need the same reaction.
        Cloud.SignedIn += () =>
        {
            // The browser link signs in for real, so there is nothing to type: celebrate in place.
            // An email returns first and opens the normal sign-in window for the code.
            if (Cloud.LastSignInViaLink)
            {
                if (signIn is not null) signIn.ShowSignedIn();
                else Notify($"Signed in as {Config.Current.AccountEmail}. Press Ctrl twice in any app to start writing.");
            }
            else signIn?.Close();
            tray?.Refresh();
            _ = RefreshStatusAsync();
        };
        Cloud.SignedOut += () =>
        {
            if (!Config.IsCloudBuild) return;
            panel?.HideIfOpen();   // never leave the window floating over signed-out state
            settings?.Close();    // and settings, instead of stranding them with no account under them
            ShowSignIn();         // wherever the sign-out came from, the next action is signing in again
            _ = RefreshStatusAsync();
        };

        // Because this is an else, the sign-in window takes precedence and the installed notice
        // only shows when an account is already usable.
        if (Config.Current.NeedsSignIn) ShowSignIn();
        else if (e.Args.Contains("--installed")) Notify("EkushAi is installed. Click in any text box and press Ctrl twice to start.");
        // Cloud build: a stored sign-in can be expired or revoked, so find out before the first
        // Ctrl Ctrl rather than at it. Local build: one request to see if the drivers are there.
        if (Config.IsCloudBuild)
        {
            _ = CheckAccountAsync();
        }
        else
        {
            _ = CheckOllamaAsync();
        }

        // Tell the tray an update exists the moment the startup check finds one, and update from
        // there. The check reruns no matter how the app started, because it lives at app level.
        UpdateChecker.Changed += () => tray?.Refresh();
        UpdateChecker.Found += v => tray?.NotifyUpdate(v);
        tray.onUpdate = () => _ = InstallUpdateAsync();
        UpdateChecker.Start();

        // Status can lag a real change by up to 20 seconds, apart from the refreshes triggered
        // directly by sign-in, sign-out and AI changes.
        statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        statusTimer.Start();
        // The timer's first tick comes a full interval after Start, so one refresh runs now.
        _ = RefreshStatusAsync();
    }

    /// <summary>
    /// Are the AI drivers running. The tray shows it and the chat window mirrors it.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        // The local driver being down is not a sign-in problem, and against the cloud the driver
        // is EkushAi's own service, so one check stands for both builds.
        if (Config.Current.NeedsSignIn) { tray?.SetSignedOut(); return; }
        bool ok = await AI.IsReachableAsync();
        tray?.SetStatus(ok);
        panel?.SetServerStatus(ok);
    }

    /// <summary>
    /// OnExit also runs after the early Shutdown paths for install and second instance, before
    /// hotkey, tray or the mutex were ever set, hence the null checks.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        hotkey?.Dispose();
        tray?.Dispose();
        single?.Dispose();
        base.OnExit(e);
    }

    public void Notify(string text) => tray?.Notify(text);

    /// <summary>Signing in isn't a setting, so it gets its own small window and nothing else to expose.</summary>
    internal void ShowSignIn()
    {
        if (signIn is null)
        {
            signIn = new SignInWindow();
            // A closed WPF window can't be shown again, so clearing the field makes the next call
            // build a fresh one.
            signIn.Closed += (_, _) => signIn = null;
        }
        // This opens from other windows' buttons, background events and the tray, so the sign-in
        // window is forced forward the way the chat panel is; otherwise it opens behind whatever
        // held focus and reads as if the click did nothing.
        signIn.Topmost = true;
        signIn.Show();
        signIn.Activate();
    }

    private async Task CheckAccountAsync()
    {
        // Started with a discard, so every failure has to be handled here or it would go
        // unobserved.
        try { await Cloud.MeAsync(); }
        catch (Exception ex)
        {
            // Signed out on another device, or the sign-in simply expired: the sign-in window
            // opens instead of the first Ctrl Ctrl failing.
            if (ex.Message == Cloud.SignedOutMessage) Cloud.Forget();
            // A connection hiccup before the first Ctrl Ctrl tells the truth at that moment instead.
        }
    }

    /// <summary>
    /// Downloading several megabytes takes a moment, so say that it's happening, then do the work
    /// off the UI thread. When something goes wrong, say what and open the page to get the
    /// installer, which works whatever changed about the auto-update.
    /// </summary>
    internal async Task InstallUpdateAsync()
    {
        if (UpdateChecker.Installing) return;    // menu + balloon, or a slow check: one install per click
        Notify($"Downloading EkushAi {UpdateChecker.Available?.Item1}… It restarts by itself when ready.");
        tray?.Refresh();
        // A null result means the install went ahead. Any text is a message to show the user.
        string? error = await UpdateChecker.InstallAsync();
        tray?.Refresh();
        if (error is not null)
        {
            Notify($"{error} Opening the download page instead.");
            UpdateChecker.OpenDownload();
        }
    }

    internal void OpenSettings()
    {
        if (Config.Current.NeedsSignIn) { ShowSignIn(); return; }    // nothing to change without an account
        if (settings is null)
        {
            settings = new SettingsWindow();
            // Same reason as the sign-in window: a closed window can't be reopened, so a new one
            // is built next time.
            settings.Closed += (_, _) => settings = null;
        }
        // Settings opens from the tray and from Ctrl Ctrl's window alike, and like the sign-in
        // window it is forced forward, or it stays behind the panel it was opened from.
        settings.Topmost = true;
        settings.Show();
        settings.Activate();
    }

    /// <summary>
    /// Ollama answering and the model being present are different states, and a missing model is
    /// the silent failure, so it gets its own message at startup.
    /// </summary>
    private async Task CheckOllamaAsync()
    {
        // Only the ollama provider is checked, and any other local provider skips this startup
        // check.
        if (Config.Current.Provider != "ollama") return;
        try { await OllamaClient.InstalledModelsAsync(); }
        catch (Exception ex) { Notify(OllamaClient.Describe(ex)); }
    }
}

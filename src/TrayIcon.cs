/*
 * Owns the tray icon and its context menu. The owner passes open, settings, quit and sign-in
 * actions in and can set onAIChange and onUpdate later; menu items only call these. Refresh
 * re-reads config, startup and update state; it runs on construction, on every menu opening and
 * after a choice or login toggle, so the menu is never rebuilt. SetStatus and SetSignedOut pick
 * between a normal and a grayed icon and set the tooltip, and a balloon click runs the action
 * stored by the last balloon shown.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TelveDor;

/// <summary>
/// The system-tray icon.
/// </summary>
sealed class TrayIcon : IDisposable
{
    readonly NotifyIcon icon;
    /// <summary>
    /// Disabled label that heads the AI choice items.
    /// </summary>
    readonly ToolStripMenuItem modelItem = new("AI:") { Enabled = false };
    /// <summary>
    /// Each menu item paired with the choice it selects, so Refresh can update its title and check
    /// mark.
    /// </summary>
    readonly List<(ToolStripMenuItem item, Config.Choice choice)> choiceItems = [];
    /// <summary>
    /// Status line; its text is set by SetStatus, SetSignedOut or Refresh.
    /// </summary>
    readonly ToolStripMenuItem serverItem = new("Server: check korchi…") { Enabled = false };
    /// <summary>
    /// Both icons are made once; the gray one stands for a lost connection.
    /// </summary>
    readonly Icon okIcon = LoadIcon(false), downIcon = LoadIcon(true);
    readonly ToolStripMenuItem loginItem;
    readonly ToolStripMenuItem signInItem;
    readonly ToolStripMenuItem openItem;
    readonly ToolStripMenuItem updateItem;
    /// <summary>
    /// Action for the next balloon click, set by NotifyUpdate and cleared by Notify and after it
    /// runs.
    /// </summary>
    Action? balloonClick;

    /// <summary>Fires when the owner picks an AI choice from the tray.</summary>
    public Action? onAIChange;

    /// <summary>Fires when the owner picks Update from the tray.</summary>
    public Action? onUpdate;

    public TrayIcon(Action open, Action settings, Action quit, Action signIn)
    {
        var menu = new ContextMenuStrip();
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // Disabled version label from Major and Minor only, e.g. "EkushAi 2.5" for assembly
        // version 2.5.0.0.
        menu.Items.Add(new ToolStripMenuItem($"EkushAi {v?.Major}.{v?.Minor}") { Enabled = false });

        // Hidden until Refresh finds an update.
        updateItem = new ToolStripMenuItem("Update…") { Visible = false };
        updateItem.Click += (_, _) => onUpdate?.Invoke();
        menu.Items.Add(updateItem);

        signInItem = new ToolStripMenuItem("Sign In…");
        signInItem.Click += (_, _) => signIn();
        menu.Items.Add(signInItem);

        openItem = new ToolStripMenuItem("Open EkushAi   (Ctrl Ctrl)");
        openItem.Click += (_, _) => open();
        menu.Items.Add(openItem);

        menu.Items.Add(modelItem);
        foreach (var choice in Config.Choices)
        {
            var item = new ToolStripMenuItem(choice.Title) { Padding = new Padding(12, 0, 0, 0) };
            // Refresh runs before onAIChange so the check mark has moved before the owner reacts.
            item.Click += (_, _) => { choice.Select(); Refresh(); onAIChange?.Invoke(); };
            choiceItems.Add((item, choice));
            menu.Items.Add(item);
        }
        menu.Items.Add(serverItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings…", null, (_, _) => settings());

        loginItem = new ToolStripMenuItem("Launch at Login");
        // A failed toggle is swallowed; Refresh then shows whatever Startup.Enabled actually
        // reports.
        loginItem.Click += (_, _) => { try { Startup.Enabled = !Startup.Enabled; } catch { } Refresh(); };
        menu.Items.Add(loginItem);

        menu.Items.Add("Show debug log", null, (_, _) => DebugLog.Open());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => quit());
        // Re-reading state on each opening keeps the menu current without the owner calling
        // Refresh.
        menu.Opening += (_, _) => Refresh();

        icon = new NotifyIcon
        {
            Icon = okIcon,
            Text = "EkushAi  (Ctrl Ctrl)",
            ContextMenuStrip = menu,
            Visible = true
        };

        // A left click is how people reach a tray app: open it.
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) open(); };
        // Cleared after running so a later click on a plain balloon does nothing.
        icon.BalloonTipClicked += (_, _) => { balloonClick?.Invoke(); balloonClick = null; };

        Refresh();
    }

    public void Refresh()
    {
        // In a cloud build the AI header and choices are hidden.
        bool cloud = Config.IsCloudBuild;
        signInItem.Visible = Config.Current.NeedsSignIn;
        openItem.Visible = !Config.Current.NeedsSignIn;
        modelItem.Visible = !cloud;
        foreach (var (item, choice) in choiceItems)
        {
            item.Visible = !cloud;
        }
        // Only the signed-out text is set here; otherwise the last SetStatus text stays.
        if (Config.Current.NeedsSignIn)
        {
            serverItem.Text = "Not signed in";
        }
        foreach (var (item, choice) in choiceItems)
        {
            // Title and check mark are taken from the choice on every refresh.
            item.Text = choice.Title;
            item.Checked = choice.IsActive;
        }

        loginItem.Checked = Startup.Enabled;

        var update = UpdateChecker.Available;
        updateItem.Visible = update != null;
        // While installing, the item reads as progress and is disabled so it cannot be clicked
        // again.
        updateItem.Text = UpdateChecker.Installing ? "Updating EkushAi…" : "⬆ Update to EkushAi " + update?.Item1;
        updateItem.Enabled = !UpdateChecker.Installing;
    }

    /// <summary>Signed out is its own state, not a connection problem: nothing
    /// is broken and pressing Ctrl Ctrl already does the right thing.</summary>
    public void SetSignedOut()
    {
        serverItem.Text = "Not signed in";
        // Signed out keeps the normal icon, not the gray one.
        icon.Icon = okIcon;
        icon.Text = "EkushAi: sign in to start";
        Refresh();
    }

    public void SetStatus(bool ok)
    {
        string where = AI.PlaceName;
        serverItem.Text = ok ? "● " + where + ": ready" : "○ " + where + ": not connected";
        icon.Icon = ok ? okIcon : downIcon;
        icon.Text = ok ? "EkushAi  (Ctrl Ctrl)" : "EkushAi: can't connect to " + where;
    }

    public void Notify(string text)
    {
        // A plain message drops any pending update action, so clicking it does nothing.
        balloonClick = null;
        icon.ShowBalloonTip(4000, "EkushAi", text, ToolTipIcon.Info);
    }

    /// <summary>A balloon that links somewhere: one click takes the owner to
    /// the update.</summary>
    public void NotifyUpdate(string version)
    {
        // Shown for ten seconds; a click runs onUpdate as it is set at click time.
        balloonClick = () => onUpdate?.Invoke();
        icon.ShowBalloonTip(10000, "EkushAi " + version + " is available",
            "Click to update now. EkushAi restarts by itself; your settings and sign-in stay.", ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the tray before disposal.
        icon.Visible = false;
        icon.Dispose();
    }

    static Icon LoadIcon(bool gray)
    {
        var stream = typeof(TrayIcon).Assembly.GetManifestResourceStream("TelveDor.ico");
        // Without the embedded resource, a drawn icon is used, gray or in the fixed RGB color.
        if (stream == null) return MakeIcon(gray ? System.Drawing.Color.Gray : System.Drawing.Color.FromArgb(124, 92, 255));
        using (stream)
        {
            var full = new Icon(stream, SystemInformation.SmallIconSize);
            if (!gray) return full;
            using var bmp = full.ToBitmap();
            using var grey = new Bitmap(bmp.Width, bmp.Height);
            using var g = Graphics.FromImage(grey);
            // Each output color channel becomes 0.3 R + 0.59 G + 0.11 B of the source, turning the
            // image gray, and alpha is scaled to 0.6 so it also looks faded.
            var matrix = new System.Drawing.Imaging.ColorMatrix(new[] {
                new float[]{.3f,.3f,.3f,0,0}, new float[]{.59f,.59f,.59f,0,0},
                new float[]{.11f,.11f,.11f,0,0}, new float[]{0,0,0,.6f,0}, new float[]{0,0,0,0,1}});
            using var attr = new System.Drawing.Imaging.ImageAttributes();
            attr.SetColorMatrix(matrix);
            g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attr);
            full.Dispose();
            return Icon.FromHandle(grey.GetHicon());
        }
    }

    static Icon MakeIcon(System.Drawing.Color color)
    {
        using var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        // Filled circle of diameter 30, inset one pixel in the 32-pixel square.
        g.FillEllipse(brush, 1, 1, 30, 30);

        // A four-pointed spark.
        var pts = new PointF[8];
        for (int i = 0; i < 8; i++)
        {
            // Even points are tips at radius 11 and odd ones notches at 3.2, 45 degrees apart and
            // starting straight up around the center (16, 16): point 0 is (16, 5), point 2 is (27,
            // 16).
            double r = i % 2 == 0 ? 11 : 3.2;
            double a = Math.PI / 4 * i - Math.PI / 2;
            pts[i] = new PointF(16 + (float)(r * Math.Cos(a)), 16 + (float)(r * Math.Sin(a)));
        }
        g.FillPolygon(System.Drawing.Brushes.White, pts);
        return Icon.FromHandle(bmp.GetHicon());
    }
}

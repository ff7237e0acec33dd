using Clipboard = System.Windows.Clipboard;

namespace TelveDor;

/// <summary>
/// Ctrl+C needs a selection, but plenty of apps don't expose one through the accessibility
/// API and ship a Copy that copies a whole line instead. So the backend watches the mouse
/// itself - a drag, or a word/triple-click - and remembers which window got it; asking
/// then copies that window's selection in place.
/// </summary>
static class SelectionGrabber
{
    /// <summary>
    /// The gesture fields are read and written together under this lock, so a check never sees a
    /// half-updated gesture.
    /// </summary>
    static readonly object gate = new();
    static Native.POINT downAt;
    static long lastUpAt;
    static long lastGestureAt;
    static nint gestureWindow;

    /// <summary>Editors whose terminal Copy copies the whole buffer line; a grab is never
    /// tried there.</summary>
    static readonly string[] LineCopyEditors = { "code", "cursor", "zed", "sublime_text", "idea64", "pycharm64", "webstorm64", "rider64" };
    public static void OnMouse(bool down, Native.POINT pt)
    {
        // Milliseconds from TickCount64, which does not wrap like the 32-bit TickCount.
        long now = Environment.TickCount64;
        lock (gate)
            if (down)
                downAt = pt;
            else
            {
                // Manhattan distance over 6 px counts as a drag. A move of (3,4) is 7, so it is a
                // drag.
                bool drag = Math.Abs(pt.X - downAt.X) + Math.Abs(pt.Y - downAt.Y) > 6;
                // A release within 500 ms of the previous one counts as a word or triple click.
                // lastUpAt updates on every release, so the second click of a pair qualifies.
                bool repeat = now - lastUpAt < 500;
                lastUpAt = now;
                // A plain single click records nothing and leaves the earlier gesture in place.
                if (!drag && !repeat)
                    return;
                lastGestureAt = now;
                // The window is the one in the foreground at release time.
                gestureWindow = Native.GetForegroundWindow();
            }
    }
    /// <summary>
    /// Whether a text grab is worth trying for a window. Two guards against a grab taken
    /// out of context: the window has to be the one the last selection gesture happened
    /// in, and it mustn't be a line-copying editor - there Ctrl+C always wins but copies
    /// the cursor's whole line, and treating that as the user's selection poisons writing
    /// mode with text the user never selected. The check reads the process, not the
    /// accessibility text, since terminals don't expose their buffer.
    /// </summary>
    public static bool ShouldTry(nint window)
    {
        if (window == nint.Zero)
            return false;
        // A gesture older than 30 seconds is treated as stale.
        lock (gate)
            if (gestureWindow != window || Environment.TickCount64 - lastGestureAt > 30_000)
                return false;
        try
        {
            // Any failure looking up the process, such as the process having exited, means no
            // grab.
            Native.GetWindowThreadProcessId(window, out uint pid);
            // The process name is compared in lowercase, without ".exe".
            string name = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant();
            return Array.IndexOf(LineCopyEditors, name) < 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Copies the current selection and gets back the clipboard, or null if there wasn't one.
    /// The user's own clipboard is put back afterwards.
    /// </summary>
    public static async Task<string?> CopySelectionAsync()
    {
        // Taken before Ctrl+C so the user's clipboard can be put back afterwards.
        var snapshot = ClipboardSnapshot.Take();
        // Captured before the copy, so only a change made after it counts as a new selection.
        uint seq = Native.GetClipboardSequenceNumber();
        // A modifier still held down would turn the synthetic Ctrl+C into a different shortcut.
        await Native.WaitForModifiersUp(1000);
        Native.SendCtrlC();
        // Wait until the clipboard sequence number changes.
        for (int i = 0; i < 6 && Native.GetClipboardSequenceNumber() == seq; i++)
            await Task.Delay(40);
        // After about 240 ms (6 × 40) with no change, there is taken to be no selection. The
        // clipboard is untouched, so nothing needs restoring.
        if (Native.GetClipboardSequenceNumber() == seq)
            return null;
        string? text = null;
        // Clipboard access can fail while another process holds it. A failure leaves text null but
        // still restores the snapshot.
        try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
        snapshot.Restore();
        text = text?.Trim();
        // Whitespace-only selections come back as null.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}

using System.Windows;

namespace TelveDor;

/// <summary>
/// Puts text into the other app at the caret: clipboard, paste, restore.
/// </summary>
internal static class TextInserter
{
    /// <summary>
    /// Puts text on the clipboard, pastes it where the caret is, and puts your
    /// clipboard back. False, with nothing pasted, when the clipboard could not be set.
    /// </summary>
    public static async Task<bool> InsertAsync(string text, IntPtr target)
    {
        // Copy of whatever was there, taken before we touch it.
        var saved = Config.Current.RestoreClipboard ? ClipboardSnapshot.Take() : null;
        // Ctrl+V would paste the old clipboard instead of the text.
        if (!ClipboardText.Set(text)) return false;

        // A paste goes to whatever window is focused right now. If a launcher
        // or another app grabbed focus in the meantime, that window gets the
        // text: bring the target back and give it a moment to take focus.
        Native.ForceForeground(target);
        await Task.Delay(150);

        // A hotkey chord's modifier keys can still be physically down when we
        // paste; the app would then see a different shortcut than Ctrl+V.
        await Native.WaitForModifiersUp(1000);

        Native.SendCtrlV();

        // This is null when RestoreClipboard is off, and the pasted text then stays on the
        // clipboard.
        if (saved == null) return true;
        // Chrome and friends read the clipboard asynchronously and can be slow
        // to finish, so this has to come after they are done with ours.
        await Task.Delay(800);
        saved.Restore();
        return true;
    }
}

/// <summary>Sets the clipboard to plain text, from this process.</summary>
internal static class ClipboardText
{
    public static bool Set(string text)
    {
        try
        {
            // copy: true keeps the text on the clipboard after this process exits.
            Clipboard.SetDataObject(new System.Windows.DataObject(DataFormats.UnicodeText, text), true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// The clipboard as it was, in every format it had.
/// Plain text alone throws your images and files away; a file copied from
/// Explorer comes back as text, which cannot paste as a file.
/// </summary>
internal sealed class ClipboardSnapshot
{
    readonly System.Windows.DataObject? data;
    readonly string? text;

    ClipboardSnapshot(System.Windows.DataObject? data, string? text)
    {
        this.data = data;
        this.text = text;
    }

    public static ClipboardSnapshot Take()
    {
        try
        {
            var original = Clipboard.GetDataObject();
            if (original == null) return new ClipboardSnapshot(null, null);

            // The text is kept apart from the full copy as Restore's fallback.
            string? t = original.GetDataPresent(DataFormats.UnicodeText)
                ? original.GetData(DataFormats.UnicodeText) as string : null;

            // Copy every format, by name rather than by enum so nothing is missed.
            var copy = new System.Windows.DataObject();
            int n = 0;
            // With autoConvert: false, only formats actually placed on the clipboard are listed,
            // not ones Windows would synthesise from them. The copy then holds just what was
            // there.
            foreach (var format in original.GetFormats(autoConvert: false))
            {
                try
                {
                    var value = original.GetData(format, autoConvert: false);
                    if (value != null)
                    {
                        copy.SetData(format, value, false);
                        n++;
                    }
                }
                catch { /* one unreadable format should not lose the rest */ }
            }

            // If no format could be read, data stays null and Restore empties the clipboard.
            return new ClipboardSnapshot(n > 0 ? copy : null, t);
        }
        catch
        {
            // Any failure while reading counts as an empty clipboard, so Restore clears it.
            return new ClipboardSnapshot(null, null);
        }
    }

    /// <summary>
    /// Restores every format, or empties the clipboard if there was nothing in it.
    /// Leaving our own text on the clipboard when the user had nothing is wrong,
    /// and leaving it when they had an image is worse.
    /// </summary>
    public void Restore()
    {
        try
        {
            if (data != null)
            {
                Clipboard.SetDataObject(data, copy: true);
            }
            else
            {
                Clipboard.Clear();
            }
        }
        catch
        {
            // If putting every format back fails, at least the plain text saved in Take goes back.
            if (text != null) ClipboardText.Set(text);
        }
    }
}

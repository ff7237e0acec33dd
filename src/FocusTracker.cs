using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using RECT = TelveDor.Native.RECT;
using Text = System.Windows.Automation.Text;

namespace TelveDor;

/// <summary>Where the caret is and what text is already selected when you hit the hotkey.</summary>
internal static class FocusTracker
{
    /// <summary>
    /// Every path returns a context, so the bubble always gets an anchor. The fallback order is the
    /// shell check, then the Win32 caret, then the UIA caret, then the mouse.
    /// </summary>
    public static FocusContext Capture()
    {
        nint fg = Native.GetForegroundWindow();
        if (IsShell(fg))
        {
            // Desktop / taskbar: no text field here. Bubble sits at the cursor.
            return FromMouse();
        }

        // Selection first. It touches the target app, and when it's Word (or
        // anything COM-based) that call can block, so it runs with a time limit.
        var (selection, editable) = UiaSelection();

        // Any OpenAt value other than "caret" skips the caret lookup entirely, but the selection
        // is still captured.
        if (Config.Current.OpenAt != "caret")
            return new FocusContext(fg, MouseRect(), "mouse", selection, editable);

        // The window rectangle bounds caret candidates, so a caret reported outside it is
        // discarded.
        Native.GetWindowRect(fg, out var win);

        // The classic Win32 caret is tried first, and UIA is consulted only when it yields nothing
        // inside the window.
        if (Valid(Win32Caret(fg), win) is { } a)
        {
            return new FocusContext(fg, a, "win32-caret", selection, editable);
        }

        if (Valid(UiaCaret(out var uiaSrc), win) is { } b)
        {
            return new FocusContext(fg, b, uiaSrc, selection, editable);
        }

        // Couldn't find a caret. Show the bubble at the cursor so it always appears.
        return new FocusContext(fg, MouseRect(), "mouse", selection, editable);
    }

    /// <summary>Selection + editability through UI Automation, bounded.</summary>
    private static (string? text, bool editable) UiaSelection()
    {
        // Running on a pool thread is what lets Wait(500) bound the call. After a timeout the task
        // keeps running and its result is ignored.
        var task = Task.Run(() =>
        {
            try
            {
                AutomationElement? el = AutomationElement.FocusedElement;
                if (el != null)
                {
                    string? selFocus = SelectedText(el);
                    if (selFocus != null)
                    {
                        // Editability is only probed when the focused element itself has a
                        // selection. Without a ValuePattern it is false.
                        bool editable = el.TryGetCurrentPattern(ValuePattern.Pattern, out var vp)
                                        && vp is ValuePattern v && !(v.Current.IsReadOnly);
                        return (selFocus, editable);
                    }
                }
                // Focused element carries nothing — check what's under the cursor.
                return (SelectionUnderMouse(), false);
            }
            catch { return ((string?)null, true); }
        });

        // A timeout and an exception both give the same answer: no selection, assumed editable.
        // The under-mouse path instead reports not editable.
        if (!task.Wait(500))
            return (null, true);   // Word is busy/locked: no selection, assume editable
        return task.Result;
    }

    private static string? SelectedText(AutomationElement el)
    {
        if (!el.TryGetCurrentPattern(TextPattern.Pattern, out var p)
            || p is not TextPattern tp) return null;

        Text.TextPatternRange[] sel = tp.GetSelection();
        if (sel.Length == 0) return null;

        // Each range is capped at 4000 characters and ranges are joined by newlines, so "ab" and
        // "cd" become "ab\ncd". Whitespace-only text counts as no selection.
        string t = string.Join("\n", sel.Select(r => r.GetText(4000))).Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>
    /// Web/Electron apps (WhatsApp, Discord, Slack…) hide their document from
    /// UIA until something asks it to. The focused element can be empty while a
    /// selection sits right there under the cursor — so check both.
    /// </summary>
    private static string? SelectionUnderMouse()
    {
        Native.GetCursorPos(out var pt);
        AutomationElement? el = AutomationElement.FromPoint(new Point(pt.X, pt.Y));

        // Checks at most five elements, the hit element and four ancestors, and stops early at the
        // tree root.
        for (int i = 0; i < 5 && el != null; i++)
        {
            var sel = SelectedText(el);
            if (sel != null) return sel;
            el = TreeWalker.ControlViewWalker.GetParent(el);
        }
        return null;
    }

    /// <summary>Anchor at the cursor with no UIA/caret work. Instant.</summary>
    public static FocusContext FromMouse() =>
        new(IntPtr.Zero, MouseRect(), "tray-mouse", null, true);

    /// <summary>Prime UI Automation in the background so the first hotkey isn't slow.</summary>
    public static void Warm() => Task.Run(() =>
    {
        try { _ = AutomationElement.FocusedElement; } catch { }
    });

    private static bool IsShell(nint hwnd)
    {
        // No foreground window at all is handled like the desktop, so the bubble goes to the
        // cursor.
        if (hwnd == IntPtr.Zero) return true;
        string cls = Native.ClassName(hwnd);
        return cls is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "Progman" or "WorkerW";
    }

    private static RECT? Valid(RECT? r, RECT win)
    {
        if (r is not RECT v) return null;
        // Rejects a rectangle at or above and left of the origin, which is what an unset caret at
        // (0,0) looks like.
        if (v.Left <= 0 && v.Top <= 0) return null;
        // There is 8 pixels of slack on each side. With window Left=100, a caret Left of 92 passes
        // and 91 fails.
        if (v.Left < win.Left - 8 || v.Left > win.Right + 8 ||
            v.Top < win.Top - 8 || v.Bottom > win.Bottom + 8) return null;
        return v;
    }

    // ---------------------------------------------------------------- Win32

    private static RECT? Win32Caret(nint fg)
    {
        uint tid = Native.GetWindowThreadProcessId(fg, out _);
        // cbSize must hold the struct size or GetGUIThreadInfo fails.
        var info = new Native.GUITHREADINFO { cbSize = Marshal.SizeOf<Native.GUITHREADINFO>() };
        if (!Native.GetGUIThreadInfo(tid, ref info) || info.hwndCaret == IntPtr.Zero)
            return null;

        RECT r = info.rcCaret;
        // A zero- or negative-height caret is treated as no caret.
        if (r.Bottom <= r.Top) return null;

        var pt = new Native.POINT { X = r.Left, Y = r.Top };
        // rcCaret is in client coordinates of hwndCaret. The result is a 1-pixel-wide screen rect
        // of the same height, e.g. (10,20)-(12,38) gives height 18.
        if (!Native.ClientToScreen(info.hwndCaret, ref pt)) return null;

        return new RECT { Left = pt.X, Top = pt.Y, Right = pt.X + 1, Bottom = pt.Y + (r.Bottom - r.Top) };
    }

    // ----------------------------------------------------------------- UIA

    private static RECT? UiaCaret(out string source)
    {
        var task = Task.Run<(RECT? rect, string src)>(() =>
        {
            try { return UiaRect(); }
            catch { return (null, "uia-error"); }
        });
        if (!task.Wait(500)) { source = "uia-timeout"; return null; }
        source = task.Result.src;
        return task.Result.rect;
    }

    private static (RECT? rect, string src) UiaRect()
    {
        AutomationElement el = AutomationElement.FocusedElement;
        if (el == null) return (null, "uia-none");

        if (el.TryGetCurrentPattern(TextPattern.Pattern, out var pat)
            && pat is TextPattern tp)
        {
            Text.TextPatternRange[] sel = tp.GetSelection();
            if (sel.Length > 0)
            {
                // End of selection = where the caret is when that's the case.
                Rect[] rects = sel[0].GetBoundingRectangles();
                if (rects.Length > 0 && rects[^1].Height > 0)
                {
                    Rect br = rects[^1];
                    return (Rect(br.Right, br.Top, br.Right + 1, br.Bottom), "uia-selection");
                }

                // Blank lines yield an empty box. Try the character at the
                // caret, then the one before it, and anchor there.
                var probe = sel[0].Clone();
                // On an empty selection this widens the range to the character at the caret, and
                // its left edge is used.
                probe.ExpandToEnclosingUnit(Text.TextUnit.Character);
                rects = probe.GetBoundingRectangles();
                if (rects.Length > 0 && rects[0].Height > 0)
                {
                    Rect br = rects[0];
                    return (Rect(br.Left, br.Top, br.Left + 1, br.Bottom), "uia-caret");
                }

                var back = sel[0].Clone();
                // Pulling the start back one character covers the previous character, and the
                // right edge of its last box is used.
                back.MoveEndpointByUnit(Text.TextPatternRangeEndpoint.Start, Text.TextUnit.Character, -1);
                rects = back.GetBoundingRectangles();
                if (rects.Length > 0 && rects[^1].Height > 0)
                {
                    Rect br = rects[^1];
                    return (Rect(br.Right, br.Top, br.Right + 1, br.Bottom), "uia-caret-end");
                }
            }
        }

        Rect ir = el.Current.BoundingRectangle;
        if (ir.IsEmpty || ir.Height <= 0) return (null, "uia-empty");
        // Falls back to the focused element's top strip, at most 28 pixels tall. A 300-pixel text
        // box yields a 28-pixel anchor at its top.
        return (Rect(ir.Left, ir.Top, ir.Right, ir.Top + Math.Min(ir.Height, 28)), "uia-element");
    }

    private static RECT MouseRect()
    {
        Native.GetCursorPos(out var pt);
        // Zero width and 20 pixels tall, as if the cursor were a caret line.
        return new RECT { Left = pt.X, Top = pt.Y, Right = pt.X, Bottom = pt.Y + 20 };
    }

    /// <summary>
    /// The casts truncate toward zero, so 10.9 becomes 10.
    /// </summary>
    private static RECT Rect(double l, double t, double r, double b) =>
        new() { Left = (int)l, Top = (int)t, Right = (int)r, Bottom = (int)b };
}

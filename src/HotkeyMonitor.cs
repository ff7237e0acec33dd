using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace TelveDor;

/// <summary>
/// Watches the keyboard and mouse of every app through low-level hooks: a double tap of Ctrl
/// opens the panel, Esc closes it, and left clicks and drags feed SelectionGrabber. Keys are
/// only watched, never swallowed.
/// </summary>
internal sealed class HotkeyMonitor : IDisposable
{
    /// <summary>A tap is Ctrl held no longer than this; the second tap must end within
    /// DoubleTapMs of the first.</summary>
    const long TapMs = 400, DoubleTapMs = 500;
    const uint VK_ESCAPE = 0x1B, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3;

    readonly Action onDoubleCtrl;
    readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    // Kept in fields so the garbage collector can't take the delegates Windows calls.
    readonly Native.HookProc keyboardProc, mouseProc;
    nint keyboardHook, mouseHook;

    long ctrlDownAt;     // when the Ctrl now held went down; 0 while it is up
    bool ctrlAlone;      // no other key went down while Ctrl was held
    long lastTapAt;      // when the last tap ended; 0 when there is none to pair with

    /// <summary>Esc pressed in any app.</summary>
    public Action? OnEscape { get; init; }

    public HotkeyMonitor(Action onDoubleCtrl)
    {
        this.onDoubleCtrl = onDoubleCtrl;
        keyboardProc = OnKeyboard;
        mouseProc = OnMouse;
    }

    /// <summary>Installs the hooks on this (the UI) thread; false when the keyboard hook can't
    /// be installed.</summary>
    public bool Start()
    {
        nint module = Native.GetModuleHandle(null);
        keyboardHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyboardProc, module, 0);
        // Without the mouse hook only the grab of selections UI Automation can't see is lost.
        mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, module, 0);
        return keyboardHook != 0;
    }

    nint OnKeyboard(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam);
            // Our own Ctrl+V and Ctrl+C are not the user's taps.
            if ((key.flags & Native.LLKHF_INJECTED) == 0) Key(key.vkCode, (int)wParam);
        }
        return Native.CallNextHookEx(keyboardHook, code, wParam, lParam);
    }

    void Key(uint vk, int message)
    {
        bool down = message is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
        bool up = message is Native.WM_KEYUP or Native.WM_SYSKEYUP;
        long now = Environment.TickCount64;
        if (vk is VK_LCONTROL or VK_RCONTROL)
        {
            // A held key repeats its key-down; only the first one starts the press.
            if (down && ctrlDownAt == 0) { ctrlDownAt = now; ctrlAlone = true; }
            if (!up || ctrlDownAt == 0) return;
            bool tap = ctrlAlone && now - ctrlDownAt <= TapMs;
            ctrlDownAt = 0;
            if (!tap) { lastTapAt = 0; return; }
            if (lastTapAt != 0 && now - lastTapAt <= DoubleTapMs)
            {
                lastTapAt = 0;
                // The hook must return at once, so the panel opens after it.
                dispatcher.BeginInvoke(onDoubleCtrl);
            }
            else lastTapAt = now;
            return;
        }
        if (!down) return;
        // Any other key makes Ctrl part of a shortcut and breaks a pair of taps.
        ctrlAlone = false;
        lastTapAt = 0;
        if (vk == VK_ESCAPE && OnEscape is { } escape) dispatcher.BeginInvoke(escape);
    }

    nint OnMouse(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && (int)wParam is Native.WM_LBUTTONDOWN or Native.WM_LBUTTONUP)
        {
            var info = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam);
            SelectionGrabber.OnMouse((int)wParam == Native.WM_LBUTTONDOWN, info.pt);
        }
        return Native.CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (keyboardHook != 0) Native.UnhookWindowsHookEx(keyboardHook);
        if (mouseHook != 0) Native.UnhookWindowsHookEx(mouseHook);
        keyboardHook = mouseHook = 0;
    }
}

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Vibe.MouseAndKeyboardSound;

/// <summary>
/// Desktop-wide mouse and keyboard hooks through user32's low-level hooks: raises MouseClicked for
/// every button press and KeyPressed for every key press, in whatever window they happen.
/// </summary>
public sealed class GlobalInputHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;
    private const int WM_XBUTTONDOWN = 0x020B;

    // Kept in fields for as long as the hooks are installed, or the collector would free the
    // delegates that user32 still calls.
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyboardProc;
    private IntPtr _mouseHook;
    private IntPtr _keyboardHook;

    public GlobalInputHook()
    {
        _mouseProc = MouseHookProc;
        _keyboardProc = KeyboardHookProc;
    }

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    public event EventHandler? MouseClicked;

    public event EventHandler? KeyPressed;

    public void Start()
    {
        IntPtr module = Marshal.GetHINSTANCE(typeof(GlobalInputHook).Module);
        _mouseHook = Install(WH_MOUSE_LL, _mouseProc, module);
        _keyboardHook = Install(WH_KEYBOARD_LL, _keyboardProc, module);
    }

    public void Dispose()
    {
        // Zeroed once removed, so a second Dispose removes nothing.
        if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
        if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
        _mouseHook = IntPtr.Zero;
        _keyboardHook = IntPtr.Zero;
    }

    private static IntPtr Install(int hookId, HookProc proc, IntPtr module)
    {
        IntPtr hook = SetWindowsHookEx(hookId, proc, module, 0);
        if (hook == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return hook;
    }

    private IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Only presses count as clicks: moves, the wheel and button releases pass by.
        int message = wParam.ToInt32();
        if (nCode >= 0 && (message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN ||
                           message == WM_MBUTTONDOWN || message == WM_XBUTTONDOWN))
            MouseClicked?.Invoke(this, EventArgs.Empty);
        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    private IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        int message = wParam.ToInt32();
        if (nCode >= 0 && (message == WM_KEYDOWN || message == WM_SYSKEYDOWN))
            KeyPressed?.Invoke(this, EventArgs.Empty);
        return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
}

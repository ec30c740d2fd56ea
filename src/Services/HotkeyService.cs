/*
 * Registers F9 and F10 as system-wide hotkeys on a WPF window's native handle. When WM_HOTKEY
 * arrives through a hook on that window's message loop, it raises StartStopPressed or
 * PauseResumePressed. Register must run after the window has a handle. Dispose unregisters only
 * the keys whose registration succeeded, then removes the hook and clears the handle.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using BrideFen.Interop;
using BrideFen.Models;

namespace BrideFen.Services;

internal sealed class HotkeyService : IDisposable
{
    public event Action? StartStopPressed;
    public event Action? PauseResumePressed;

    /// <summary>
    /// These ids are passed to RegisterHotKey and come back in wParam of WM_HOTKEY, where WndProc
    /// matches them.
    /// </summary>
    private const int StartStopId = 0x4D01;
    private const int PauseResumeId = 0x4D02;

    // VK_F9=0x78 VK_F10=0x79, 默认开始/停止=F9, 暂停/继续=F10.
    private const uint VkF9 = 0x78;
    private const uint VkF10 = 0x79;

    private HwndSource? _source;
    private IntPtr _handle;
    private bool _startStopRegistered;
    private bool _pauseRegistered;

    /// <summary>
    /// These are false when RegisterHotKey failed for that key, so callers can tell which shortcut
    /// is not active.
    /// </summary>
    public bool StartStopAvailable => _startStopRegistered;
    public bool PauseAvailable => _pauseRegistered;

    public void Register(Window window)
    {
        _handle = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_handle);
        _source?.AddHook(WndProc);

        // MOD_NOREPEAT stops a held key from sending repeated hotkey messages.
        _startStopRegistered = NativeMethods.RegisterHotKey(_handle, StartStopId, NativeMethods.MOD_NOREPEAT, VkF9);
        _pauseRegistered = NativeMethods.RegisterHotKey(_handle, PauseResumeId, NativeMethods.MOD_NOREPEAT, VkF10);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            if (id == StartStopId)
            {
                StartStopPressed?.Invoke();
                handled = true;
            }
            else if (id == PauseResumeId)
            {
                PauseResumePressed?.Invoke();
                handled = true;
            }
        }
        // Zero is returned in every case; other messages leave handled false and pass on to normal
        // processing.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            if (_startStopRegistered)
            {
                NativeMethods.UnregisterHotKey(_handle, StartStopId);
            }
            if (_pauseRegistered)
            {
                NativeMethods.UnregisterHotKey(_handle, PauseResumeId);
            }
        }
        _source?.RemoveHook(WndProc);
        _source = null;
        _handle = IntPtr.Zero;
    }
}

/*
 * Enumerates displays with EnumDisplayMonitors and collects each handle with its MONITORINFOEX. It
 * then sorts them with the primary first, then by top and left edge, so index 0 is the primary
 * display. Each entry becomes a MonitorInfo holding that index, the device name, pixel bounds, the
 * primary flag and the effective horizontal DPI. The two lookup helpers search a list built this
 * way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrideFen.Interop;
using BrideFen.Models;
using static BrideFen.Interop.NativeMethods;

namespace BrideFen.Services;

internal static class MonitorService
{
    public static List<MonitorInfo> GetMonitors()
    {
        var raw = new List<(IntPtr Handle, MONITORINFOEX Info)>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr hMonitor, IntPtr _, IntPtr _, IntPtr _) =>
        {
            // cbSize must hold the struct size before GetMonitorInfo is called, or the call fails.
            var info = new MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(hMonitor, ref info))
            {
                raw.Add((hMonitor, info));
            }
            // Returning true keeps the enumeration going; a monitor whose info query fails is
            // skipped and gets no index.
            return true;
        }, IntPtr.Zero);

        var ordered = raw
            .OrderByDescending(x => (x.Info.dwFlags & MONITORINFOF_PRIMARY) != 0)
            .ThenBy(x => x.Info.rcMonitor.Top)
            .ThenBy(x => x.Info.rcMonitor.Left)
            .ToList();

        var monitors = new List<MonitorInfo>(ordered.Count);
        for (int index = 0; index < ordered.Count; index++)
        {
            var (handle, info) = ordered[index];

            // Any result other than S_OK from GetDpiForMonitor leaves the default of 96 DPI.
            uint dpiX = 96;
            if (GetDpiForMonitor(handle, MDT_EFFECTIVE_DPI, out uint effectiveDpiX, out _) == 0)
            {
                dpiX = effectiveDpiX;
            }

            monitors.Add(new MonitorInfo(
                index,
                handle,
                info.szDevice,
                new PixelRect(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Width, info.rcMonitor.Height),
                (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                dpiX));
        }

        return monitors;
    }

    public static MonitorInfo? GetMonitorAtCursor(IReadOnlyList<MonitorInfo> monitors)
    {
        if (!GetCursorPos(out POINT pt))
        {
            return null;
        }

        // MONITOR_DEFAULTTONEAREST maps a point in a gap between screens to the closest monitor;
        // the result is still null if that handle is not in the given list.
        IntPtr handle = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
        return monitors.FirstOrDefault(m => m.Handle == handle);
    }

    public static MonitorInfo? GetPrimary(IReadOnlyList<MonitorInfo> monitors)
        => monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
}

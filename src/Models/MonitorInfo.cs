using System;

namespace BrideFen.Models;

public sealed record MonitorInfo(int Index, IntPtr Handle, string DeviceName, PixelRect Bounds, bool IsPrimary, uint Dpi)
{
    /// <summary>
    /// Physical pixels per WPF unit, e.g. 1.5 at 144 DPI.
    /// </summary>
    public double Scale => Dpi / 96.0;

    public string Title => $"显示器 {Index + 1} · {Bounds.Width} × {Bounds.Height}" + (IsPrimary ? " · 主显示器" : string.Empty);

    public override string ToString() => Title;
}

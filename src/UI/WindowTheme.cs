using System.Windows;
using System.Windows.Interop;
using BrideFen.Interop;

namespace BrideFen.UI;

internal static class WindowTheme
{
    /// <summary>
    /// Call once the window's handle exists. A Windows build that does not know the attribute
    /// refuses it, and the title bar then keeps its default colours.
    /// </summary>
    public static void ApplyDarkTitleBar(Window window)
    {
        int enabled = 1;
        NativeMethods.DwmSetWindowAttribute(new WindowInteropHelper(window).Handle,
            NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int));
    }
}

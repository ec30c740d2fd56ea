using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using BrideFen.Interop;
using BrideFen.Models;

namespace BrideFen.UI;

public partial class RegionBorderWindow : Window
{
    // SWP_NOACTIVATE | SWP_SHOWWINDOW
    private const uint ShowNoActivate = 0x0050;

    // Recording / paused border colors.
    private static readonly Brush RecordingBrush = new SolidColorBrush(
        Color.FromRgb(0xFF, 0x4D, 0x5E)); // #FF4D5E
    private static readonly Brush PausedBrush = new SolidColorBrush(
        Color.FromRgb(0xFF, 0xB4, 0x54)); // #FFB454

    private readonly PixelRect _region;

    public RegionBorderWindow(PixelRect region)
    {
        InitializeComponent();
        _region = region;
        BorderLine.BorderBrush = RecordingBrush;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Swaps the frame colour; the window does not follow recorder state itself.
    /// </summary>
    public void SetPaused(bool paused)
    {
        BorderLine.BorderBrush = paused ? PausedBrush : RecordingBrush;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var helper = new WindowInteropHelper(this);
        // Clicks pass through the frame, including the transparent inside, to the content being
        // recorded.
        NativeMethods.EnableClickThrough(helper.Handle);

        // Surround the region with a 2px margin so the border sits just outside it.
        // SetWindowPos takes unscaled device pixels, like the region itself.
        NativeMethods.SetWindowPos(helper.Handle, NativeMethods.HWND_TOPMOST,
            _region.X - 2,
            _region.Y - 2,
            _region.Width + 4,
            _region.Height + 4,
            ShowNoActivate);
    }
}

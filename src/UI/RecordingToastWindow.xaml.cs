/*
 * Shows a click-through, topmost toast near the top center of a monitor for 1.2 seconds and
 * exposes its closing as a task. The timer starts only after Loaded has positioned the window. Its
 * single tick closes the window, and the Closed handler completes the task that ShowAsync
 * returned.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BrideFen.Interop;
using BrideFen.Models;

namespace BrideFen.UI;

public partial class RecordingToastWindow : Window
{
    // SWP_NOACTIVATE | SWP_SHOWWINDOW
    private const uint ShowNoActivate = 0x0050;

    private readonly MonitorInfo _monitor;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not run inside the Closed handler.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private RecordingToastWindow(MonitorInfo monitor)
    {
        InitializeComponent();
        _monitor = monitor;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            Close();
        };
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            _timer.Stop();
            _completion.TrySetResult();
        };
    }

    public static Task ShowAsync(MonitorInfo monitor)
    {
        var window = new RecordingToastWindow(monitor);
        window.Show();
        return window._completion.Task;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var helper = new WindowInteropHelper(this);
        NativeMethods.EnableClickThrough(helper.Handle);

        var scale = _monitor.Scale;
        var pixelWidth = (int)Math.Round(Width * scale);
        var pixelHeight = (int)Math.Round(Height * scale);
        var x = _monitor.Bounds.X + (_monitor.Bounds.Width - pixelWidth) / 2;
        // The toast sits 32 device pixels below the monitor's top edge. Its size is scaled from
        // device-independent units to device pixels by the monitor scale.
        var y = _monitor.Bounds.Y + 32;
        NativeMethods.SetWindowPos(helper.Handle, NativeMethods.HWND_TOPMOST,
            x, y, pixelWidth, pixelHeight, ShowNoActivate);
        _timer.Start();
    }
}

/*
 * Shows a click-through, topmost countdown centered on a monitor and exposes its end as a task.
 * ShowAsync builds and shows the window. Loaded positions it and starts a one-second timer; each
 * tick lowers the count, and the window closes at zero. The Closed handler stops the timer and
 * completes the task, so callers awaiting ShowAsync resume whenever the window goes away.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BrideFen.Interop;
using BrideFen.Models;

namespace BrideFen.UI;

public partial class CountdownWindow : Window
{
    // SWP_NOACTIVATE | SWP_SHOWWINDOW
    private const uint ShowNoActivate = 0x0050;

    private readonly MonitorInfo _monitor;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the Closed
    /// handler.
    /// </summary>
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _remaining;

    private CountdownWindow(int seconds, MonitorInfo monitor)
    {
        InitializeComponent();
        _monitor = monitor;
        _remaining = seconds;
        NumberText.Text = seconds.ToString();
        MonitorText.Text = monitor.Title;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            _timer.Stop();
            _completion.TrySetResult();
        };
    }

    public static Task ShowAsync(int seconds, MonitorInfo monitor)
    {
        // A zero or negative count shows nothing and returns an already completed task.
        if (seconds <= 0)
        {
            return Task.CompletedTask;
        }

        var window = new CountdownWindow(seconds, monitor);
        window.Show();
        return window._completion.Task;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var helper = new WindowInteropHelper(this);
        NativeMethods.EnableClickThrough(helper.Handle);

        // Position centered on the target monitor; use its actual scale
        // so the window size stays DPI-right.
        var scale = _monitor.Scale;
        // Width and Height are device-independent units, and multiplying by the monitor scale
        // gives device pixels for SetWindowPos. For example, 300 at scale 1.5 becomes 450.
        var pixelWidth = (int)Math.Round(Width * scale);
        var pixelHeight = (int)Math.Round(Height * scale);
        var x = _monitor.Bounds.X + (_monitor.Bounds.Width - pixelWidth) / 2;
        var y = _monitor.Bounds.Y + (_monitor.Bounds.Height - pixelHeight) / 2;
        NativeMethods.SetWindowPos(helper.Handle, NativeMethods.HWND_TOPMOST,
            x, y, pixelWidth, pixelHeight, ShowNoActivate);

        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _remaining--;
        if (_remaining <= 0)
        {
            _timer.Stop();
            Close();
        }
        else
        {
            NumberText.Text = _remaining.ToString();
        }
    }
}

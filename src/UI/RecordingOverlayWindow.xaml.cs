/*
 * Keeps a topmost, non-activating HUD at the top center of the recording monitor in sync with a
 * Recorder by polling it every half second. Each refresh reads the recorder state, the elapsed
 * time and the current size of the output file, and derives a smoothed write speed from how much
 * the file grew. The pause and stop buttons only call the delegates the owner passed in. The new
 * state shows on the next refresh, or at once after pause.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using BrideFen.Interop;
using BrideFen.Models;
using BrideFen.Recording;

namespace BrideFen.UI;

/// <summary>
/// Floating overlay HUD: status light, timer, size / speed / audio summary, pause / resume, stop.
/// Window handle gets WDA_EXCLUDEFROMCAPTURE (via NativeMethods.SetWindowDisplayAffinity)
/// so the recording does not capture it.
/// </summary>
public partial class RecordingOverlayWindow : Window
{
    // SWP_NOACTIVATE | SWP_SHOWWINDOW
    private const uint ShowNoActivate = 0x0050;

    private readonly Recorder _recorder;
    private readonly RecordingOptions _options;
    private readonly Action _pauseResume;
    private readonly Action _stop;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// _lastBytes and _lastTimestamp hold the file size and Stopwatch ticks of the last speed
    /// sample. _smoothedSpeed is in bytes per second, and zero means no sample yet.
    /// </summary>
    private long _lastBytes;
    private long _lastTimestamp;
    private double _smoothedSpeed;

    // 录制中 / 暂停时的状态颜色。
    private static readonly Brush RecordingBrush = new SolidColorBrush(
        Color.FromRgb(0xFF, 0x4D, 0x5E));   // #FF4D5E
    private static readonly Brush PausedBrush = new SolidColorBrush(
        Color.FromRgb(0xFF, 0xB4, 0x54));   // #FFB454

    internal RecordingOverlayWindow(Recorder recorder, RecordingOptions options,
        Action pauseResume, Action stop)
    {
        InitializeComponent();
        _recorder = recorder;
        _options = options;
        _pauseResume = pauseResume;
        _stop = stop;

        ScopeText.Text = $"码粒录屏 · {options.Region.Width} × {options.Region.Height}";
        AudioText.Text = BuildAudioText(options);
        SpeedFpsText.Text = $"0.0 MB/s · {options.Fps} FPS";

        // Starting the sample clock here makes the first speed sample measure from window
        // creation.
        _lastTimestamp = Stopwatch.GetTimestamp();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += OnTick;
        Loaded += OnLoaded;
        ContentRendered += OnContentRendered;
        Closed += (_, _) => _timer.Stop();
    }

    private void OnContentRendered(object? sender, EventArgs e)
    {
        var helper = new WindowInteropHelper(this);
        ApplyCaptureExclusion(helper.Handle);
    }

    private static void ApplyCaptureExclusion(nint handle)
    {
        NativeMethods.SetWindowDisplayAffinity(handle, NativeMethods.WDA_EXCLUDEFROMCAPTURE);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var helper = new WindowInteropHelper(this);
        NativeMethods.EnableToolWindowNoActivate(helper.Handle);

        // Keep the HUD itself out of the recorded video.
        ApplyCaptureExclusion(helper.Handle);

        var scale = _options.Monitor.Scale;
        var pixelWidth = (int)Math.Round(Width * scale);
        var pixelHeight = (int)Math.Round(Height * scale);
        var x = _options.Monitor.Bounds.X + (_options.Monitor.Bounds.Width - pixelWidth) / 2;
        // The HUD sits 10 device pixels below the monitor's top edge, centered horizontally.
        var y = _options.Monitor.Bounds.Y + 10;
        NativeMethods.SetWindowPos(helper.Handle, NativeMethods.HWND_TOPMOST,
            x, y, pixelWidth, pixelHeight, ShowNoActivate);
        _timer.Start();
        // Refreshes once at once, so the labels are right before the first tick 500 ms later.
        UpdateState();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        UpdateState();
    }

    private void UpdateState()
    {
        var state = _recorder.State;
        var paused = state == RecorderState.Paused;
        var stopping = state == RecorderState.Stopping;

        StateText.Text = stopping ? "保存中" : paused ? "已暂停" : "录制中";
        var brush = paused || stopping ? PausedBrush : RecordingBrush;
        RecDot.Fill = brush;
        StateText.Foreground = brush;
        PauseButton.Content = paused ? "继续" : "暂停";
        // Both buttons stay disabled while saving and while the recorder is idle.
        PauseButton.IsEnabled = !stopping && state != RecorderState.Idle;
        StopButton.IsEnabled = !stopping && state != RecorderState.Idle;

        TimerText.Text = FormatDuration(_recorder.Elapsed);

        var fileSize = 0L;
        // If reading fails, fileSize stays 0 for this refresh.
        try
        {
            var file = new FileInfo(_recorder.OutputPath);
            if (file.Exists)
            {
                fileSize = file.Length;
            }
        }
        catch
        {
            // file already being finalized; ignore read race
        }

        var now = Stopwatch.GetTimestamp();
        var ticksDelta = now - _lastTimestamp;
        var secondsDelta = (double)ticksDelta / Stopwatch.Frequency;
        // Samples less than 0.15 s apart are skipped, which avoids huge rates from tiny intervals,
        // for example when PauseButton_Click refreshes just after a tick.
        if (secondsDelta > 0.15)
        {
            // A shrinking file counts as zero growth. Example: 3 MB written in 0.5 s gives 6 MB/s.
            // With a previous smoothed value of 4 MB/s, the new value is 4×0.6 + 6×0.4 = 4.8 MB/s.
            // The first sample is used as is.
            var instantBps = Math.Max(0, fileSize - _lastBytes) / secondsDelta;
            _smoothedSpeed = _smoothedSpeed <= 0
                ? instantBps
                : _smoothedSpeed * 0.6 + instantBps * 0.4;
            _lastBytes = fileSize;
            _lastTimestamp = now;
        }

        SizeText.Text = FormatBytes(fileSize);
        // While paused or saving, the label shows zero even though _smoothedSpeed keeps its last
        // value.
        var speedText = paused || stopping ? "0.0 MB/s" : $"{_smoothedSpeed / 1024 / 1024:0.0} MB/s";
        SpeedFpsText.Text = $"{speedText} · {_options.Fps} FPS";
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        _pauseResume();
        UpdateState();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        _stop();
    }

    private static string BuildAudioText(RecordingOptions options)
    {
        if (options.SystemAudio && options.Microphone)
        {
            return "系统声音 + 麦克风";
        }

        if (options.SystemAudio)
        {
            return "系统声音";
        }

        if (options.Microphone)
        {
            return "麦克风";
        }

        return "无音频";
    }

    private static string FormatBytes(long bytes)
    {
        // Units are powers of 1024, so 1536 bytes shows as 1.5 KB; gigabytes get two decimals.
        if (bytes < 1024)
        {
            return bytes + " B";
        }

        if (bytes < 1024L * 1024)
        {
            return $"{bytes / 1024.0:0.0} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        }

        return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB";
    }

    private static string FormatDuration(TimeSpan time)
    {
        // TotalHours stops durations longer than a day from wrapping, so 26.5 hours shows as
        // 26:30:00.
        return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }
}

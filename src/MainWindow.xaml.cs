/*
 * Implements the main window of a screen recorder: it loads saved settings into the capture
 * controls, saves every later change back, and drives one Recorder at a time from the window
 * buttons, tray menu and global hotkeys. StartRecordingAsync builds RecordingOptions, runs any
 * countdown and starts the recorder off the UI thread. StopRecordingAsync finalises the file and
 * shows the result. The _busy flag serialises these two flows, and failures the recorder reports
 * while one is running are held in _pendingError and shown when it ends. Closing the window only
 * hides it to the tray; a real exit goes through ExitApplication.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using BrideFen.Models;
using BrideFen.Recording;
using BrideFen.Services;
using BrideFen.UI;
using CaptureMode = BrideFen.Models.CaptureMode;

namespace BrideFen;

public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Raises StartStopPressed and PauseResumePressed once Register has been called with this
    /// window in OnLoaded.
    /// </summary>
    private readonly HotkeyService _hotkeys = new();
    /// <summary>
    /// Choice.Value is what gets saved and compared. The quality entries store QualityPreset values
    /// as ints so one Choice type serves all three combo boxes.
    /// </summary>
    private readonly Choice[] _fpsOptions = [new(15, "15 FPS"), new(30, "30 FPS"), new(60, "60 FPS")];
    private readonly Choice[] _qualityOptions = [new((int)QualityPreset.High, "高清 · 推荐"), new((int)QualityPreset.Balanced, "均衡"), new((int)QualityPreset.Smooth, "流畅")];
    private readonly Choice[] _countdownOptions = [new(0, "关闭"), new(3, "3 秒"), new(5, "5 秒")];
    private TrayService? _tray;
    /// <summary>
    /// The recorder that is active; null when idle. Every teardown path unsubscribes its events and
    /// disposes it before clearing this field.
    /// </summary>
    private Recorder? _recorder;
    private RegionBorderWindow? _regionBorder;
    private RecordingOverlayWindow? _recordingOverlay;
    private System.Windows.Threading.DispatcherTimer? _timer;
    /// <summary>
    /// _pendingError holds a failure reported while a start or stop was running, so that flow can
    /// show it when it finishes instead of tearing down underneath itself.
    /// </summary>
    private string? _lastFile, _pendingError;
    private List<MonitorInfo> _monitors = [];
    private List<AudioDeviceInfo> _microphones = [];
    /// <summary>
    /// _initialized stays false while ApplySettings fills the controls, so the change handlers
    /// those assignments fire neither save nor react. _busy blocks a second start or stop while one
    /// is in progress.
    /// </summary>
    private bool _initialized, _busy, _exitRequested, _trayHintShown;
    /// <summary>
    /// The scope label such as "region 1280 × 720 · 30 FPS" is worked out once at start and reused
    /// in the status text on each UI refresh.
    /// </summary>
    private string _recordingScope = string.Empty;

    /// <summary>
    /// Settings are loaded here, before any control events can fire. Hardware lists, tray and
    /// hotkeys are set up in OnLoaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _settings = SettingsService.Load();
        Loaded += OnLoaded;
        Closing += OnClosing;
        // The dark title bar is applied at SourceInitialized because the native window handle
        // exists from that point on.
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
    }

    /// <summary>
    /// Enumerates monitors and microphones before ApplySettings, because that method clamps the
    /// saved monitor index and microphone selection against these lists.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _monitors = MonitorService.GetMonitors();
        MonitorCombo.ItemsSource = _monitors;
        _microphones = AudioDeviceService.GetMicrophones();
        MicCombo.ItemsSource = _microphones;
        var speaker = AudioDeviceService.GetDefaultSpeakerName();
        SpeakerHintText.Text = string.IsNullOrWhiteSpace(speaker) ? "电脑正在播放的声音" : $"录制：{speaker}";
        FpsCombo.ItemsSource = _fpsOptions;
        QualityCombo.ItemsSource = _qualityOptions;
        CountdownCombo.ItemsSource = _countdownOptions;
        ApplySettings();
        // Attached in code rather than markup, with the same _initialized guard, so picking
        // another microphone is saved at once.
        MicCombo.SelectionChanged += (_, _) => { if (_initialized) SaveSettingsFromUi(); };

        _tray = new TrayService();
        // Tray callbacks are queued onto the dispatcher, so they run on the UI thread after the
        // current event has been handled.
        _tray.StartStopRequested += () => Dispatcher.BeginInvoke(OnTrayStartStop);
        _tray.PauseResumeRequested += () => Dispatcher.BeginInvoke(TogglePause);
        _tray.ShowWindowRequested += () => Dispatcher.BeginInvoke(ShowMainWindow);
        _tray.OpenFolderRequested += () => Dispatcher.BeginInvoke(() => ShellService.OpenFolder(OutputDirectoryText.Text));
        _tray.ExitRequested += () => Dispatcher.BeginInvoke(ExitApplication);
        _tray.UpdateState(RecorderState.Idle, TimeSpan.Zero);

        _hotkeys.StartStopPressed += OnTrayStartStop;
        _hotkeys.PauseResumePressed += TogglePause;
        _hotkeys.Register(this);
        // Only the start/stop hotkey is checked here. Buttons and the tray menu still work when it
        // could not be registered.
        if (!_hotkeys.StartStopAvailable) SetWarning("F9 已被其他程序占用，可使用界面按钮开始/停止录制。");

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += OnTimerTick; _timer.Start();
        // This is a static system event, so OnClosed has to unsubscribe it or the window stays
        // referenced.
        Microsoft.Win32.SystemEvents.SessionEnding += OnSessionEnding;
        UpdateRegionPresentation(); UpdateSummary(); UpdateUiForState();
    }

    /// <summary>
    /// When the user session ends, the recorder is stopped synchronously so the file gets
    /// finalised. Any error is ignored, and the keep-awake request is always released.
    /// </summary>
    private void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
    {
        var recorder = _recorder;
        if (recorder is null) return;
        try { recorder.Stop(); } catch { } finally { KeepAwake(false); }
    }

    /// <summary>
    /// Under the Win32 execution-state flags, 0x80000003 is continuous + system-required +
    /// display-required, which keeps the machine and screen awake during recording. 0x80000000
    /// alone clears those requirements.
    /// </summary>
    private static void KeepAwake(bool enabled) => Interop.NativeMethods.SetThreadExecutionState(enabled ? 0x80000003u : 0x80000000u);

    private void ApplySettings()
    {
        // Each control assignment below can raise a change handler. With the flag off, those
        // handlers return early and do not save half-applied settings.
        _initialized = false;
        _settings.OutputDirectory = string.IsNullOrWhiteSpace(_settings.OutputDirectory) ? AppSettings.DefaultOutputDirectory : _settings.OutputDirectory;
        OutputDirectoryText.Text = _settings.OutputDirectory;
        FullScreenRadio.IsChecked = _settings.Mode == CaptureMode.FullScreen;
        RegionRadio.IsChecked = _settings.Mode == CaptureMode.Region;
        // Clamping protects against a saved index left over from a setup with more monitors. For
        // example, index 2 with two monitors selects index 1.
        if (_monitors.Count > 0) MonitorCombo.SelectedIndex = Math.Clamp(_settings.MonitorIndex, 0, _monitors.Count - 1);
        // Saved values that match no option fall back to a default: an unknown FPS such as 24
        // becomes 30, an unknown quality becomes the first preset, and an unknown countdown
        // becomes off.
        FpsCombo.SelectedItem = _fpsOptions.FirstOrDefault(x => x.Value == _settings.Fps) ?? _fpsOptions[1];
        QualityCombo.SelectedItem = _qualityOptions.FirstOrDefault(x => x.Value == (int)_settings.Quality) ?? _qualityOptions[0];
        CountdownCombo.SelectedItem = _countdownOptions.FirstOrDefault(x => x.Value == _settings.CountdownSeconds) ?? _countdownOptions[0];
        CursorCheck.IsChecked = _settings.IncludeCursor;
        SystemAudioCheck.IsChecked = _settings.SystemAudio;
        // The microphone stays unchecked and disabled when none are detected, even if the saved
        // setting asked for it.
        MicCheck.IsChecked = _settings.Microphone && _microphones.Count > 0;
        BorderCheck.IsChecked = _settings.ShowRegionBorder;
        MicCheck.IsEnabled = _microphones.Count > 0;
        MicCombo.Visibility = _microphones.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_microphones.Count == 0) MicCheck.Content = "录制麦克风（未检测到设备）";
        else MicCombo.SelectedItem = _microphones.FirstOrDefault(x => x.Id == _settings.MicrophoneDeviceId) ?? _microphones[0];
        MicCombo.IsEnabled = MicCheck.IsChecked == true && _microphones.Count > 0;
        var monitor = GetSelectedMonitor();
        // The saved region is kept only if some part of it lies on the selected monitor. It is
        // clipped to the monitor bounds and passed through MakeEven, and an empty result, or a
        // missing monitor or region, clears it to null.
        _settings.Region = monitor is null || _settings.Region is not { } saved ? null : saved.ClampTo(monitor.Bounds).MakeEven() is { IsEmpty: false } region ? region : null;
        _initialized = true;
    }

    /// <summary>
    /// Both radio buttons share this handler. The mode is read from RegionRadio, and the region
    /// panel and summary are refreshed before saving.
    /// </summary>
    private void ModeRadio_Checked(object sender, RoutedEventArgs e) { if (_initialized) { _settings.Mode = IsRegionMode ? CaptureMode.Region : CaptureMode.FullScreen; UpdateRegionPresentation(); UpdateSummary(); SaveSettingsFromUi(); } }
    private void MonitorCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        // SelectedIndex is -1 when nothing is selected, so the index is floored at 0.
        _settings.MonitorIndex = Math.Max(0, MonitorCombo.SelectedIndex);
        var monitor = GetSelectedMonitor();
        if (monitor is not null && _settings.Region is { } saved)
        {
            // Switching monitors re-clips the saved region to the new bounds. A region that falls
            // wholly off the new monitor is dropped.
            var clamped = saved.ClampTo(monitor.Bounds).MakeEven();
            _settings.Region = clamped.IsEmpty ? null : clamped;
        }
        UpdateRegionPresentation(); UpdateSummary(); SaveSettingsFromUi();
    }
    private void Option_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (_initialized) { UpdateSummary(); SaveSettingsFromUi(); } }
    /// <summary>
    /// The microphone list is only usable while its checkbox is ticked and devices exist.
    /// </summary>
    private void AudioCheck_Changed(object sender, RoutedEventArgs e) { if (_initialized) { MicCombo.IsEnabled = MicCheck.IsChecked == true && _microphones.Count > 0; UpdateSummary(); SaveSettingsFromUi(); } }

    private void SelectRegionButton_Click(object sender, RoutedEventArgs e)
    {
        var monitor = GetSelectedMonitor();
        if (monitor is null) { ShowError("没有检测到显示器。"); return; }
        // A cancelled selection leaves the previous region and settings unchanged.
        if (PickRegion(monitor, hideMainWindow: true) is not { } region) return;
        _settings.Region = region; UpdateRegionPresentation(); UpdateSummary(); SaveSettingsFromUi();
        StatusText.Text = $"已选择区域 {region.Width} × {region.Height}";
    }

    /// <summary>
    /// Returns the selected region, or null if the dialog was cancelled. The selector starts from
    /// the current saved region.
    /// </summary>
    private PixelRect? PickRegion(MonitorInfo monitor, bool hideMainWindow)
    {
        var wasVisible = IsVisible;
        if (hideMainWindow) Hide();
        try
        {
            var window = new RegionSelectorWindow(monitor, _settings.Region);
            return window.ShowDialog() == true ? window.SelectedRegion : null;
        }
        finally { if (hideMainWindow && wasVisible) { Show(); Activate(); } }
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog { Description = "选择录制文件保存目录", UseDescriptionForTitle = true, SelectedPath = OutputDirectoryText.Text, ShowNewFolderButton = true };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        OutputDirectoryText.Text = dialog.SelectedPath;
        // The path is written to the text box first, and SaveSettingsFromUi reads it from there.
        if (_initialized) SaveSettingsFromUi();
    }
    private void SettingsButton_Click(object sender, RoutedEventArgs e) => new SettingsWindow { Owner = this }.ShowDialog();
    private async void StartButton_Click(object sender, RoutedEventArgs e) => await StartRecordingAsync();
    private async void StopButton_Click(object sender, RoutedEventArgs e) => await StopRecordingAsync();
    private void PauseButton_Click(object sender, RoutedEventArgs e) => TogglePause();
    private void OpenFileButton_Click(object sender, RoutedEventArgs e) { if (_lastFile is not null) ShellService.OpenFile(_lastFile); }
    private void OpenResultFolderButton_Click(object sender, RoutedEventArgs e) { if (_lastFile is not null) ShellService.RevealFile(_lastFile); }
    private void CloseResultButton_Click(object sender, RoutedEventArgs e) { HideResult(); StatusText.Text = "准备就绪"; }

    private void ShowResult(string path, string title)
    {
        _lastFile = path;
        ResultTitleText.Text = title; ResultFileText.Text = path;
        ResultPanel.Visibility = Visibility.Visible;
        StatusArea.Visibility = Visibility.Collapsed;
    }

    private void HideResult() { ResultPanel.Visibility = Visibility.Collapsed; StatusArea.Visibility = Visibility.Visible; }

    /// <summary>
    /// Starting is refused while another start or stop is running. If a recorder already exists,
    /// the same call stops it, which is what lets one hotkey toggle recording.
    /// </summary>
    private async Task StartRecordingAsync()
    {
        if (_busy) return;
        if (_recorder is not null) { await StopRecordingAsync(); return; }
        var monitor = GetSelectedMonitor();
        if (monitor is null) { ShowError("没有检测到可录制的显示器。"); return; }
        SaveSettingsFromUi();
        // Region mode without a usable region asks for one before going on. Cancelling brings the
        // window back and aborts without touching recorder state.
        if (IsRegionMode && CurrentRegion() is null)
        {
            if (PickRegion(monitor, hideMainWindow: true) is not { } selected) { ShowMainWindow(); StatusText.Text = "已取消录制"; return; }
            _settings.Region = selected; UpdateRegionPresentation(); UpdateSummary(); SaveSettingsFromUi();
        }

        RecordingOptions options;
        // Validation errors from BuildOptions are shown before _busy is set or the window is
        // hidden, so nothing needs undoing.
        try { options = BuildOptions(monitor); }
        catch (Exception ex) { ShowError(ex.Message); return; }

        _busy = true; _pendingError = null;
        _recordingScope = $"{ScopeText(options)} · {options.Fps} FPS";
        _lastFile = null;
        HideResult();
        StartButton.IsEnabled = false;
        WarningText.Visibility = Visibility.Collapsed;
        StatusText.Text = "正在准备录制…";
        SaveSettingsFromUi();
        // The window is hidden before the countdown and toast, and stays hidden while recording.
        Hide();
        Recorder? recorder = null;
        try
        {
            var seconds = SelectedCountdown();
            if (seconds > 0) await CountdownWindow.ShowAsync(seconds, options.Monitor);
            await RecordingToastWindow.ShowAsync(options.Monitor);
            // The recorder is stored in _recorder before Start, so a failure reported during start
            // finds _busy set and goes to _pendingError rather than tearing this flow down.
            recorder = new Recorder(options);
            recorder.StateChanged += Recorder_StateChanged;
            recorder.Failed += Recorder_Failed;
            _recorder = recorder;
            // Start runs on a thread pool thread so the UI stays responsive.
            await Task.Run(recorder.Start);
            // A recorder that is already back to Idle after Start returns counts as a failed start
            // and is routed to the catch block.
            if (recorder.State == RecorderState.Idle) throw new InvalidOperationException("录制启动后立即中断，请检查显示器状态。");
            _lastFile = null;
            if (options.ShowRegionBorder && IsRegionMode) { _regionBorder = new RegionBorderWindow(options.Region); _regionBorder.Show(); }
            // Failing to show the overlay is not fatal. Recording goes on without it, controlled
            // from the tray or hotkeys.
            _recordingOverlay = new RecordingOverlayWindow(recorder, options, TogglePause, () => StopRecordingAsync()); try { _recordingOverlay.Show(); } catch { _recordingOverlay = null; }
            KeepAwake(true);
            _tray?.UpdateState(RecorderState.Recording, TimeSpan.Zero);
            if (!string.IsNullOrWhiteSpace(recorder.Warning)) SetWarning(recorder.Warning);
        }
        catch (Exception ex)
        {
            // Unsubscribes before disposing so the recorder cannot call back into this window
            // during teardown.
            if (recorder is not null) { recorder.StateChanged -= Recorder_StateChanged; recorder.Failed -= Recorder_Failed; try { recorder.Dispose(); } catch { } }
            // Deletes the output file only if it is under 1024 bytes, so a stub left by a failed
            // start is removed and real content is kept.
            _recorder = null; CloseRegionBorder(); CloseRecordingOverlay(); KeepAwake(false); TryDeleteEmptyOutput(options.OutputPath);
            // An error the recorder reported during start is preferred over the exception that
            // ended the try block.
            ShowMainWindow(); ShowError(_pendingError ?? "无法开始录制：" + ex.Message); _pendingError = null;
            _tray?.UpdateState(RecorderState.Idle, TimeSpan.Zero);
        }
        finally
        {
            _busy = false; StartButton.IsEnabled = true;
            // Handles a recorder that went Idle after the start checks passed. Its failure was
            // stored in _pendingError because _busy was still set, so it is surfaced and cleaned
            // up here.
            if (_recorder is { State: RecorderState.Idle } failed)
            {
                _recorder = null; CloseRegionBorder(); CloseRecordingOverlay(); KeepAwake(false); ShowMainWindow();
                StatusText.Text = "录制异常结束"; SetWarning(_pendingError ?? "录制已中止，请检查显示器状态。"); _pendingError = null;
                try { failed.Dispose(); } catch { }
            }
            UpdateUiForState();
        }
    }

    private async Task StopRecordingAsync()
    {
        var recorder = _recorder;
        // Stop requests are ignored while a start or another stop is running.
        if (recorder is null || _busy) return;
        _busy = true; CloseRegionBorder(); CloseRecordingOverlay(); StatusText.Text = "正在保存录制文件…";
        _tray?.UpdateState(RecorderState.Stopping, recorder.Elapsed);
        // The output path defaults to the recorder's planned path, so it is still known if Stop
        // throws.
        string? warning = null; string output = recorder.OutputPath;
        try
        {
            output = await Task.Run(recorder.Stop);
            warning = recorder.Warning;
            // A file that exists but is zero bytes is reported as empty, and no result card is
            // shown for it.
            var info = new FileInfo(output); var ok = info.Exists && info.Length > 0;
            _lastFile = ok ? output : null;
            // 保存完成后回到主窗口。
            ShowMainWindow();
            if (ok)
            {
                ShowResult(output, $"录制已保存 · {FormatDuration(recorder.Elapsed)}");
                StatusText.Text = $"录制已保存 · {FormatDuration(recorder.Elapsed)}";
                _tray?.ShowBalloon("录制已保存", output, ToolTipIcon.Info);
            }
            else { StatusText.Text = "录制已结束，但输出文件为空"; SetWarning("输出文件为空，可能是采集或编码初始化失败。"); }
        }
        catch (Exception ex) { ShowMainWindow(); StatusText.Text = "保存录制失败"; SetWarning(ex.Message); }
        finally
        {
            recorder.StateChanged -= Recorder_StateChanged; recorder.Failed -= Recorder_Failed;
            try { recorder.Dispose(); } catch { }
            // _recorder is cleared only if it still refers to this recorder. If it was replaced or
            // cleared meanwhile, the field is left alone.
            if (ReferenceEquals(_recorder, recorder)) _recorder = null;
            KeepAwake(false); _busy = false;
            if (!string.IsNullOrWhiteSpace(warning)) SetWarning(warning);
            // Set after the recorder warning, so an error held during the stop takes the single
            // warning line.
            if (_pendingError is not null) { SetWarning(_pendingError); _pendingError = null; }
            _tray?.UpdateState(RecorderState.Idle, TimeSpan.Zero);
            UpdateUiForState();
        }
    }

    /// <summary>
    /// Throws InvalidOperationException for a missing or too small region or an unusable directory.
    /// StartRecordingAsync shows that message.
    /// </summary>
    private RecordingOptions BuildOptions(MonitorInfo monitor)
    {
        // Full-screen mode uses the whole monitor bounds after MakeEven. Region mode needs a
        // region that is still on the monitor.
        var region = (IsRegionMode ? CurrentRegion() ?? throw new InvalidOperationException("请先框选录制区域。") : monitor.Bounds.MakeEven());
        // Both sides must be at least 16 pixels. A 14 × 200 selection is rejected.
        if (region.Width < 16 || region.Height < 16) throw new InvalidOperationException("录制区域太小，请重新框选。");
        var directory = OutputDirectoryText.Text.Trim();
        // A blank directory falls back to the default, and the text box is updated so the saved
        // settings match.
        if (string.IsNullOrWhiteSpace(directory)) { directory = AppSettings.DefaultOutputDirectory; OutputDirectoryText.Text = directory; }
        try { Directory.CreateDirectory(directory); }
        catch (Exception ex) { throw new InvalidOperationException("输出目录不可用：" + ex.Message, ex); }
        var output = ShellService.CreateOutputPath(directory, DateTime.Now);
        // A device id is passed only when the microphone is ticked. It can still be null if
        // nothing is selected in the list.
        var mic = MicCheck.IsChecked == true ? (MicCombo.SelectedItem as AudioDeviceInfo)?.Id : null;
        return new RecordingOptions { Monitor = monitor, Region = region, Fps = SelectedFps(), Quality = SelectedQuality(), IncludeCursor = CursorCheck.IsChecked == true, SystemAudio = SystemAudioCheck.IsChecked == true, Microphone = MicCheck.IsChecked == true, MicrophoneDeviceId = mic, ShowRegionBorder = BorderCheck.IsChecked == true, OutputPath = output };
    }

    private void TogglePause()
    {
        var recorder = _recorder; if (recorder is null) return;
        // Pause and resume switch only between Recording and Paused. In any other state the call
        // does nothing to the recorder, but the UI is still refreshed.
        if (recorder.State == RecorderState.Recording) recorder.Pause(); else if (recorder.State == RecorderState.Paused) recorder.Resume();
        UpdateUiForState();
    }

    /// <summary>
    /// Can be raised from a recorder thread. The passed state is not used, because UpdateUiForState
    /// reads the current state from _recorder on the UI thread.
    /// </summary>
    private void Recorder_StateChanged(RecorderState state)
    {
        if (!Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(UpdateUiForState);
    }

    private void Recorder_Failed(Exception exception)
    {
        // Re-queues itself onto the UI thread so all teardown below runs there.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Recorder_Failed(exception)); return; }
        // While a start or stop is in progress, that flow owns the recorder. The message is stored
        // for it to show instead.
        if (_busy) { _pendingError = "录制过程中发生错误：" + exception.Message; return; }
        var recorder = _recorder;
        _recorder = null;
        CloseRegionBorder();
        CloseRecordingOverlay();
        KeepAwake(false);
        ShowMainWindow();
        StatusText.Text = "录制异常结束";
        var message = exception.Message;
        if (recorder is not null)
        {
            recorder.StateChanged -= Recorder_StateChanged;
            recorder.Failed -= Recorder_Failed;
            try { recorder.Dispose(); } catch { }
            // Checked after Dispose. If a non-empty partial file exists, it is offered as the
            // result.
            if (new FileInfo(recorder.OutputPath) is { Exists: true, Length: > 0 }) ShowResult(recorder.OutputPath, "录制异常结束，已保存部分内容");
            if (!string.IsNullOrWhiteSpace(recorder.Warning)) message += " " + recorder.Warning;
        }
        SetWarning(message);
        _tray?.ShowBalloon("录制异常结束", message, ToolTipIcon.Error);
        _tray?.UpdateState(RecorderState.Idle, TimeSpan.Zero);
        UpdateUiForState();
    }

    private void UpdateUiForState()
    {
        var state = _recorder?.State ?? RecorderState.Idle;
        // Stopping counts as active for layout, so the setting cards stay locked, but pause and
        // stop are enabled only while Recording or Paused.
        var recording = state is RecorderState.Recording or RecorderState.Paused or RecorderState.Stopping;
        RecordingPanel.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        StartButton.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
        RangeCard.IsEnabled = !recording;
        SettingsCard.IsEnabled = !recording;
        PauseButton.Content = state == RecorderState.Paused ? "继续" : "暂停";
        PauseButton.IsEnabled = state is RecorderState.Recording or RecorderState.Paused;
        StopButton.IsEnabled = state is RecorderState.Recording or RecorderState.Paused;
        _regionBorder?.SetPaused(state == RecorderState.Paused);
        if (_recorder is { } recorder)
        {
            TimerText.Text = FormatDuration(recorder.Elapsed);
            // Status text is overwritten only for Recording and Paused. Messages set by other
            // flows stay for the remaining states.
            if (state == RecorderState.Recording) StatusText.Text = "正在录制 · " + _recordingScope;
            else if (state == RecorderState.Paused) StatusText.Text = "已暂停 · F10 继续";
        }
        _tray?.UpdateState(state, _recorder?.Elapsed ?? TimeSpan.Zero);
    }

    /// <summary>
    /// Ticks every 500 ms. The label is written only when the formatted seconds change, and the
    /// tray gets the current state and elapsed time.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        var recorder = _recorder;
        if (recorder is null) return;
        var value = FormatDuration(recorder.Elapsed);
        if (TimerText.Text != value) TimerText.Text = value;
        _tray?.UpdateState(recorder.State, recorder.Elapsed);
    }

    /// <summary>
    /// Same toggle for the tray and the hotkey. The task is discarded because both flows catch
    /// their own errors and report them in the UI.
    /// </summary>
    private void OnTrayStartStop() { if (_recorder is null) _ = StartRecordingAsync(); else _ = StopRecordingAsync(); }
    /// <summary>
    /// Also restores a minimised window and brings it to the front.
    /// </summary>
    private void ShowMainWindow() { if (!IsVisible) Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); }
    private void CloseRegionBorder() { if (_regionBorder is not null) { try { _regionBorder.Close(); } catch { } _regionBorder = null; } }
    private void CloseRecordingOverlay() { if (_recordingOverlay is not null) { try { _recordingOverlay.Close(); } catch { } _recordingOverlay = null; } }

    /// <summary>
    /// The only path that really closes the window. Without the flag set below, OnClosing would
    /// just hide it again.
    /// </summary>
    private async void ExitApplication()
    {
        if (_recorder is not null)
        {
            ShowMainWindow();
            // Any answer other than Yes cancels the exit and leaves recording running.
            if (System.Windows.MessageBox.Show(this, "正在录制，退出将停止并保存当前录制。是否继续？", "晴川录制", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await StopRecordingAsync();
        }
        SaveSettingsFromUi(); _exitRequested = true; Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A normal close hides to the tray. While recording, a balloon is shown each time. When
        // idle, the tray hint is shown only once per run.
        if (!_exitRequested) { e.Cancel = true; Hide(); if (_recorder is not null) _tray?.ShowBalloon("录制仍在后台进行", "F9 停止 · F10 暂停，可从托盘菜单退出。", ToolTipIcon.Info); else if (!_trayHintShown) { _trayHintShown = true; _tray?.ShowBalloon("晴川录制仍在运行", "程序已最小化到托盘，右键图标可退出。", ToolTipIcon.Info); } return; }
        SaveSettingsFromUi();
    }

    /// <summary>
    /// Releases the keep-awake request, timer, hotkeys, tray and any recorder, then shuts down the
    /// application, since the hidden-window design keeps it alive otherwise.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding;
        KeepAwake(false);
        _timer?.Stop(); _timer = null; _hotkeys.Dispose(); _tray?.Dispose(); _tray = null;
        if (_recorder is not null) { try { _recorder.Dispose(); } catch { } _recorder = null; }
        CloseRegionBorder(); CloseRecordingOverlay();
        base.OnClosed(e); System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Recomputes the usable region from the saved one and the current monitor on each call without
    /// writing it back. Returns null when it falls off the monitor.
    /// </summary>
    private PixelRect? CurrentRegion()
    {
        var monitor = GetSelectedMonitor(); var raw = _settings.Region;
        if (monitor is null || raw is null) return null;
        var clipped = raw.Value.ClampTo(monitor.Bounds).MakeEven();
        return clipped.IsEmpty ? null : clipped;
    }
    /// <summary>
    /// A SelectedIndex of -1 maps to the first monitor. Returns null only when no monitors were
    /// found.
    /// </summary>
    private MonitorInfo? GetSelectedMonitor() => _monitors.Count == 0 ? null : _monitors[Math.Clamp(MonitorCombo.SelectedIndex, 0, _monitors.Count - 1)];
    private int SelectedFps() => GetSelectedValue(FpsCombo, _fpsOptions, 30);
    private QualityPreset SelectedQuality() => (QualityPreset)GetSelectedValue(QualityCombo, _qualityOptions, 0);
    private int SelectedCountdown() => GetSelectedValue(CountdownCombo, _countdownOptions, 0);
    /// <summary>
    /// Returns the fallback when nothing valid is selected, e.g. 30 for FPS.
    /// </summary>
    private static int GetSelectedValue(System.Windows.Controls.ComboBox combo, Choice[] options, int fallback) => combo.SelectedItem is Choice choice ? choice.Value : fallback;
    private bool IsRegionMode => RegionRadio.IsChecked == true;

    private void UpdateRegionPresentation()
    {
        RegionPanel.Visibility = IsRegionMode ? Visibility.Visible : Visibility.Collapsed;
        if (!IsRegionMode) return;
        // The button text switches between first selection and reselection depending on whether a
        // usable region exists.
        if (CurrentRegion() is { } r) { RegionStatusText.Text = $"{r.Width} × {r.Height}"; SelectRegionButton.Content = "重新框选"; }
        else { RegionStatusText.Text = "尚未选择区域"; SelectRegionButton.Content = "框选区域"; }
    }

    private void UpdateSummary()
    {
        var monitor = GetSelectedMonitor(); if (monitor is null) { OutputSummaryText.Text = "未检测到显示器"; return; }
        // In region mode a missing region gives null, and the summary asks for a selection instead
        // of showing a size.
        var fps = SelectedFps(); var quality = SelectedQuality(); var region = IsRegionMode ? CurrentRegion() : monitor.Bounds.MakeEven();
        if (region is not { } r) { OutputSummaryText.Text = "请先框选录制区域"; return; }
        var bitrate = RecordingOptions.CalculateBitrate(r.Width, r.Height, fps, quality);
        var audio = SystemAudioCheck.IsChecked == true || MicCheck.IsChecked == true;
        // Bits per second are shown as Mbps with at most one decimal: 8,500,000 appears as "8.5"
        // and 8,000,000 as "8".
        OutputSummaryText.Text = $"{r.Width} × {r.Height} · {fps} FPS · H.264 · 约 {bitrate / 1_000_000.0:0.#} Mbps" + (audio ? " · AAC 音频" : " · 无音频");
    }

    private void SaveSettingsFromUi()
    {
        // Skipped during ApplySettings so control events fired while loading cannot save partly
        // restored values.
        if (!_initialized) return;
        _settings.Mode = IsRegionMode ? CaptureMode.Region : CaptureMode.FullScreen;
        _settings.MonitorIndex = Math.Max(0, MonitorCombo.SelectedIndex);
        _settings.Fps = SelectedFps(); _settings.Quality = SelectedQuality();
        _settings.IncludeCursor = CursorCheck.IsChecked == true;
        _settings.SystemAudio = SystemAudioCheck.IsChecked == true;
        _settings.Microphone = MicCheck.IsChecked == true;
        // The selected device is kept even when the microphone is unticked, so it is still
        // remembered the next time it is enabled.
        _settings.MicrophoneDeviceId = (MicCombo.SelectedItem as AudioDeviceInfo)?.Id;
        _settings.CountdownSeconds = SelectedCountdown();
        _settings.ShowRegionBorder = BorderCheck.IsChecked == true;
        _settings.OutputDirectory = OutputDirectoryText.Text;
        SettingsService.Save(_settings);
    }

    private void SetWarning(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) { WarningText.Text = string.Empty; WarningText.Visibility = Visibility.Collapsed; }
        else { WarningText.Text = message; WarningText.Visibility = Visibility.Visible; }
    }
    private void ShowError(string message) { SetWarning(message); StatusText.Text = "操作失败"; _tray?.ShowBalloon("晴川录制", message, ToolTipIcon.Error); }
    private static void TryDeleteEmptyOutput(string path) { try { if (File.Exists(path) && new FileInfo(path).Length < 1024) File.Delete(path); } catch { } }
    /// <summary>
    /// The label depends only on whether the region's width and height equal the monitor's bounds.
    /// Position is not compared.
    /// </summary>
    private static string ScopeText(RecordingOptions options) => options.Region.Width == options.Monitor.Bounds.Width && options.Region.Height == options.Monitor.Bounds.Height ? $"全屏 {options.Region.Width} × {options.Region.Height}" : $"区域 {options.Region.Width} × {options.Region.Height}";
    /// <summary>
    /// Hours come from TotalHours so long recordings keep counting past a day: 25 h 3 min 7 s shows
    /// as "25:03:07".
    /// </summary>
    private static string FormatDuration(TimeSpan time) => $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
    private sealed record Choice(int Value, string Label);
}

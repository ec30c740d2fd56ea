using System;
using System.IO;

namespace BrideFen.Models;

public sealed class AppSettings
{
    public static string DefaultOutputDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "BrideFen");

    public CaptureMode Mode { get; set; } = CaptureMode.FullScreen;
    public int MonitorIndex { get; set; }
    public int Fps { get; set; } = 30;
    public QualityPreset Quality { get; set; } = QualityPreset.High;
    public bool IncludeCursor { get; set; } = true;
    public bool SystemAudio { get; set; } = true;
    public bool Microphone { get; set; }
    public string? MicrophoneDeviceId { get; set; }
    public int CountdownSeconds { get; set; }
    public bool ShowRegionBorder { get; set; } = true;
    public string OutputDirectory { get; set; } = string.Empty;
    public PixelRect? Region { get; set; }
}

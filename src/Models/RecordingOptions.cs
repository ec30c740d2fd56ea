namespace BrideFen.Models;

public sealed class RecordingOptions
{
    public required MonitorInfo Monitor { get; init; }
    /// <summary>
    /// Virtual-screen pixels inside Monitor.Bounds, with even width and height.
    /// </summary>
    public PixelRect Region { get; init; }
    public int Fps { get; init; } = 30;
    public QualityPreset Quality { get; init; }
    public bool IncludeCursor { get; init; }
    public bool SystemAudio { get; init; }
    public bool Microphone { get; init; }
    public string? MicrophoneDeviceId { get; init; }
    public bool ShowRegionBorder { get; init; }
    public required string OutputPath { get; init; }

    /// <summary>
    /// H.264 bitrate in bits per second: bits per pixel per frame times pixels and frame rate, so
    /// 1920 × 1080 at 30 FPS gives about 6.2 Mbps on High.
    /// </summary>
    public static int CalculateBitrate(int width, int height, int fps, QualityPreset quality)
    {
        double bitsPerPixel = quality switch
        {
            QualityPreset.Balanced => 0.07,
            QualityPreset.Smooth => 0.05,
            _ => 0.10
        };
        return (int)(width * (double)height * fps * bitsPerPixel);
    }
}

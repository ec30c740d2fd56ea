namespace BrideFen.Models;

public enum CaptureMode
{
    FullScreen,
    Region
}

public enum QualityPreset
{
    High = 0,
    Balanced,
    Smooth
}

public enum RecorderState
{
    Idle,
    Recording,
    Paused,
    Stopping
}

using BrideFen.Models;
using BrideFen.Services;
using Xunit;

namespace BrideFen.Tests;

public class ModelTests
{
    [Fact]
    public void RegionIsClippedToItsMonitorAndMadeEven()
    {
        // A monitor left of the primary has a negative origin.
        var monitor = new PixelRect(-1280, 0, 1280, 1024);

        Assert.Equal(new PixelRect(-1280, 10, 200, 50), new PixelRect(-1300, 10, 221, 51).ClampTo(monitor).MakeEven());
        Assert.Equal(new PixelRect(-100, 100, 100, 300), new PixelRect(-100, 100, 300, 300).ClampTo(monitor));
        Assert.True(new PixelRect(10, 10, 300, 300).ClampTo(monitor).IsEmpty);
        Assert.True(new PixelRect(-200, 0, 1, 100).MakeEven().IsEmpty);
    }

    [Fact]
    public void BitrateGrowsWithPixelsAndFrameRateAndFallsWithQuality()
    {
        int high = RecordingOptions.CalculateBitrate(1920, 1080, 30, QualityPreset.High);
        int balanced = RecordingOptions.CalculateBitrate(1920, 1080, 30, QualityPreset.Balanced);
        int smooth = RecordingOptions.CalculateBitrate(1920, 1080, 30, QualityPreset.Smooth);

        Assert.True(high > balanced && balanced > smooth && smooth > 0);
        Assert.True(RecordingOptions.CalculateBitrate(3840, 2160, 30, QualityPreset.High) > high);
        Assert.True(RecordingOptions.CalculateBitrate(1920, 1080, 60, QualityPreset.High) > high);
    }

    [Fact]
    public void PrimaryMonitorIsChosenElseTheFirst()
    {
        var left = new MonitorInfo(1, 1, "\\\\.\\DISPLAY2", new PixelRect(-1920, 0, 1920, 1080), false, 96);
        var primary = new MonitorInfo(0, 2, "\\\\.\\DISPLAY1", new PixelRect(0, 0, 2560, 1440), true, 144);

        Assert.Same(primary, MonitorService.GetPrimary([left, primary]));
        Assert.Same(left, MonitorService.GetPrimary([left]));
        Assert.Null(MonitorService.GetPrimary([]));
    }
}

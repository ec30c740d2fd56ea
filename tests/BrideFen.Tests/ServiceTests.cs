using System;
using System.IO;
using BrideFen.Models;
using BrideFen.Services;
using Xunit;

namespace BrideFen.Tests;

public class ServiceTests
{
    private static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "BrideFen.Tests-" + Guid.NewGuid().ToString("N"));

    static ServiceTests()
    {
        // SettingsService reads the roaming folder once; on Linux that folder is XDG_CONFIG_HOME, so
        // no real settings are touched. .NET gives an empty path for a folder that does not exist,
        // so it is made before SettingsService is first used.
        Directory.CreateDirectory(ConfigHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
    }

    private static string SettingsFile => Path.Combine(ConfigHome, "BrideFen", "settings.json");

    [Fact]
    public void SettingsAreSavedAndLoadedBackWithDefaultsForBadFiles()
    {
        SettingsService.Save(new AppSettings
        {
            Mode = CaptureMode.Region,
            MonitorIndex = 1,
            Fps = 60,
            Quality = QualityPreset.Smooth,
            MicrophoneDeviceId = "{0.0.1.00000000}.{mic}",
            CountdownSeconds = 3,
            OutputDirectory = "/videos",
            Region = new PixelRect(-100, 20, 640, 480)
        });

        var loaded = SettingsService.Load();
        Assert.Equal(CaptureMode.Region, loaded.Mode);
        Assert.Equal(60, loaded.Fps);
        Assert.Equal(QualityPreset.Smooth, loaded.Quality);
        Assert.Equal("{0.0.1.00000000}.{mic}", loaded.MicrophoneDeviceId);
        Assert.Equal(3, loaded.CountdownSeconds);
        Assert.Equal("/videos", loaded.OutputDirectory);
        Assert.Equal(new PixelRect(-100, 20, 640, 480), loaded.Region);

        File.WriteAllText(SettingsFile, "{\"Fps\": 15, \"OutputDirectory\": \"  \"}");
        loaded = SettingsService.Load();
        Assert.Equal(15, loaded.Fps);
        Assert.Equal(AppSettings.DefaultOutputDirectory, loaded.OutputDirectory);

        File.WriteAllText(SettingsFile, "{ not json");
        loaded = SettingsService.Load();
        Assert.Equal(30, loaded.Fps);
        Assert.Equal(QualityPreset.High, loaded.Quality);
        Assert.Equal(0, loaded.CountdownSeconds);
        Assert.Null(loaded.Region);
        Assert.Equal(AppSettings.DefaultOutputDirectory, loaded.OutputDirectory);
    }

    [Fact]
    public void OutputNamesThatCollideGetANumber()
    {
        var directory = Path.Combine(ConfigHome, "out");
        var now = new DateTime(2026, 12, 14, 9, 5, 7);

        var first = ShellService.CreateOutputPath(directory, now);
        Assert.Equal(Path.Combine(directory, "Recording_20261214_090507.mp4"), first);
        File.WriteAllText(first, "x");
        var second = ShellService.CreateOutputPath(directory, now);
        Assert.Equal(Path.Combine(directory, "Recording_20261214_090507_2.mp4"), second);
        File.WriteAllText(second, "x");
        Assert.Equal(Path.Combine(directory, "Recording_20261214_090507_3.mp4"), ShellService.CreateOutputPath(directory, now));
    }

    [Fact]
    public void SelfTestFailsWithALogWhenItCannotRecord()
    {
        // These machines have no display, so no monitor is found and nothing can be recorded.
        var output = Path.Combine(ConfigHome, "selftest.mp4");

        Assert.Equal(1, SelfTestRunner.Run(["--selftest", "1", output]));

        var log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "BrideFen-selftest.log"));
        Assert.StartsWith("FAIL\n", log);
        Assert.Contains("exception=", log);
        Assert.False(File.Exists(output));
    }
}

/*
 * Runs an unattended capture check: it picks the primary monitor, optionally narrows capture to a
 * centered region, records for a set number of seconds with fixed options, then writes a PASS or
 * FAIL report to a log in the temp folder. The exit code is 0 only when the output file exists and
 * is non-empty; any exception is caught, logged with its details, and gives exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrideFen.Models;
using BrideFen.Recording;
using BrideFen.Services;
using BrideFen.UI;

namespace BrideFen;

internal static class SelfTestRunner
{
    public static int Run(string[] args)
    {
        // The report path is fixed, so each run overwrites the last report; it is set before the
        // try so the catch block can write to it too.
        var inspectPath = Path.Combine(Path.GetTempPath(), "BrideFen-selftest.log");
        string? outputOverride = null;
        try
        {
            var seconds = 4;
            // args[1] is the optional duration in seconds. A non-numeric value keeps the default
            // of 4, and a number is clamped, so 0 becomes 1 and 90 becomes 30.
            if (args.Length > 1 && int.TryParse(args[1], out var parsed))
            {
                seconds = Math.Clamp(parsed, 1, 30);
            }

            if (args.Length > 2 && !string.IsNullOrWhiteSpace(args[2]))
            {
                outputOverride = args[2];
            }

            var monitor = MonitorService.GetPrimary(MonitorService.GetMonitors())
                         ?? throw new InvalidOperationException("没有检测到显示器。");
            var region = monitor.Bounds.MakeEven();

            // "region" arg switches selftest to recording an 800x600 region in the monitor center,
            // so a smaller capture area can be verified.
            if (args.Any(a => string.Equals(a, "region", StringComparison.OrdinalIgnoreCase)))
            {
                const int frameWidth = 800;
                const int frameHeight = 600;
                // The 80-pixel margin keeps the region inside small monitors. On a 1920x1080
                // monitor the region is 800x600 at offset (560, 240); on a 700-pixel-wide monitor
                // the width drops to 620.
                var width = Math.Min(frameWidth, monitor.Bounds.Width - 80);
                var height = Math.Min(frameHeight, monitor.Bounds.Height - 80);
                var x = monitor.Bounds.X + (monitor.Bounds.Width - width) / 2;
                var y = monitor.Bounds.Y + (monitor.Bounds.Height - height) / 2;
                region = new PixelRect(x, y, width, height).MakeEven();
            }

            var options = new RecordingOptions
            {
                Monitor = monitor,
                Region = region,
                Fps = 30,
                Quality = QualityPreset.Balanced,
                IncludeCursor = true,
                SystemAudio = true,
                Microphone = false,
                ShowRegionBorder = false,
                OutputPath = outputOverride ?? Path.Combine(
                    Path.GetTempPath(),
                    $"drarolix-selftest-{DateTime.Now:yyyyMMdd-HHmmss}.mp4")
            };

            using var recorder = new Recorder(options);
            recorder.Start();
            Thread.Sleep(seconds * 1000);
            recorder.Stop();

            var info = new FileInfo(options.OutputPath);
            var success = info.Exists && info.Length > 0;
            File.WriteAllText(inspectPath,
                $"{(success ? "PASS" : "FAIL")}\n" +
                $"output={options.OutputPath}\n" +
                $"bytes={(info.Exists ? info.Length : 0)}\n" +
                $"elapsed={recorder.Elapsed}\n" +
                $"audioEnabled={recorder.AudioEnabled}\n" +
                $"warning={recorder.Warning ?? "-"}\n");

            return success ? 0 : 1;
        }
        catch (Exception ex)
        {
            File.WriteAllText(inspectPath, $"FAIL\nexception={ex}\n");
            return 1;
        }
    }
}

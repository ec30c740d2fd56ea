/*
 * Wraps Process.Start with shell execution to open a folder, to open a file with its associated
 * program, or to select a file in Explorer, ignoring any error. CreateOutputPath picks an unused
 * timestamped .mp4 name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrideFen.Services;

internal static class ShellService
{
    public static void OpenFolder(string path)
    {
        try
        {
            // The folder is created first so it can be opened before anything has been saved into
            // it.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    public static void OpenFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    public static void RevealFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// 文件名: Recording_yyyyMMdd_HHmmss.mp4 (同名自动追加序号).
    /// </summary>
    public static string CreateOutputPath(string directory, DateTime now)
    {
        // Unlike the open helpers, this method lets directory errors reach the caller.
        Directory.CreateDirectory(directory);
        string baseName = $"Recording_{now:yyyyMMdd_HHmmss}";
        string path = Path.Combine(directory, baseName + ".mp4");
        // When the plain name exists, the next candidates are the base name plus _2, then _3,
        // until a free name is found.
        int i = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(directory, $"{baseName}_{i}.mp4");
            i++;
        }
        return path;
    }
}

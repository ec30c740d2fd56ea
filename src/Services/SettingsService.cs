/*
 * Stores AppSettings as indented JSON in settings.json under the roaming application data folder.
 * Load returns defaults when the file is missing, unreadable or malformed, and it fills in a blank
 * output directory. Save creates the folder and swallows any failure.
 */
using System;
using System.IO;
using System.Text.Json;
using BrideFen.Models;

namespace BrideFen.Services;

internal static class SettingsService
{
    private static readonly string Folder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrideFen");

    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return CreateDefault();
            }

            string text = File.ReadAllText(FilePath);
            // A file holding the JSON literal null deserializes to null, so defaults are used then
            // too.
            var settings = JsonSerializer.Deserialize<AppSettings>(text) ?? CreateDefault();
            if (string.IsNullOrWhiteSpace(settings.OutputDirectory))
            {
                settings.OutputDirectory = AppSettings.DefaultOutputDirectory;
            }
            return settings;
        }
        catch
        {
            return CreateDefault();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // 设置保存失败不应影响录制功能.
        }
    }

    /// <summary>
    /// Only OutputDirectory is set here; every other property keeps its AppSettings initializer
    /// value.
    /// </summary>
    private static AppSettings CreateDefault()
        => new AppSettings { OutputDirectory = AppSettings.DefaultOutputDirectory };
}

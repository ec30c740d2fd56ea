/*
 * Supplies constant name, author and description text, plus a version string read from the running
 * assembly.
 */
using System;
using System.Reflection;

namespace BrideFen.Services;

internal static class AppInfo
{
    public const string Name = "清影录制";
    public const string Author = "清影工作室";
    public const string Description =
        "清影录制是一款轻量、高性能的 Windows 屏幕录制工具，基于 DXGI Desktop Duplication 与 Media Foundation 实现，支持全屏/区域录制、系统声音与麦克风混音、鼠标指针、暂停继续和全局快捷键。";

    public static string Version
    {
        get
        {
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString(3) ?? "1.0.0";
        }
    }
}

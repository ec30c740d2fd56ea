using System.Collections.Generic;
using BrideFen.Models;
using NAudio.CoreAudioApi;

namespace BrideFen.Services;

internal static class AudioDeviceService
{
    /// <summary>
    /// The active capture endpoints; an empty list when none exist or the audio service fails.
    /// </summary>
    public static List<AudioDeviceInfo> GetMicrophones()
    {
        var result = new List<AudioDeviceInfo>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (device)
                {
                    result.Add(new AudioDeviceInfo(device.ID, device.FriendlyName));
                }
            }
            return result;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The default playback device's name, which loopback capture records; null when there is none.
    /// </summary>
    public static string? GetDefaultSpeakerName()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                return null;
            }
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.FriendlyName;
        }
        catch
        {
            return null;
        }
    }
}

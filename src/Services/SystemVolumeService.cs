/*
 * Reads the default render endpoint's volume and mute state on demand, opening and disposing a new
 * enumerator and device in each call, so every result reflects the current default device.
 */
using NAudio.CoreAudioApi;

namespace ShowerManager3.Services;

public class SystemVolumeService
{
    public float GetMasterVolumePercent()
    {
        using var enumerator = new MMDeviceEnumerator();

        using var device = enumerator.GetDefaultAudioEndpoint(
            DataFlow.Render,
            Role.Multimedia);

        // The scalar runs from 0 to 1, so 0.5 becomes 50.
        return device.AudioEndpointVolume.MasterVolumeLevelScalar * 100f;
    }

    public bool IsBelow50Percent()
    {
        // Strictly below: a volume of exactly 50 returns false.
        return GetMasterVolumePercent() < 50f;
    }

    public bool IsMuted()
    {
        using var enumerator = new MMDeviceEnumerator();

        using var device = enumerator.GetDefaultAudioEndpoint(
            DataFlow.Render,
            Role.Multimedia);

        return device.AudioEndpointVolume.Mute;
    }
}

/*
 * Listens for volume notifications from the default render endpoint in the multimedia role through
 * NAudio's Core Audio wrapper and raises them again as events. VolumeChanged fires on every
 * notification with the level as a percent, while MuteChanged fires only when the mute state
 * differs from the last one seen. Dispose detaches the handler and releases the device and
 * enumerator.
 */
using NAudio.CoreAudioApi;

namespace ShowerManager3.Services;

public sealed class SystemVolumeListener : IDisposable
{
    public event EventHandler<float>? VolumeChanged;
    public event EventHandler<bool>? MuteChanged;

    private readonly MMDeviceEnumerator _enumerator;
    private readonly MMDevice _device;
    /// <summary>
    /// Kept in a field so Dispose removes the same delegate instance that was added.
    /// </summary>
    private readonly AudioEndpointVolumeNotificationDelegate _notificationHandler;

    /// <summary>
    /// Seeded from the device so the first notification raises MuteChanged only on a real change.
    /// </summary>
    private bool? _lastMuted;

    public SystemVolumeListener()
    {
        _enumerator = new MMDeviceEnumerator();

        _device = _enumerator.GetDefaultAudioEndpoint(
            DataFlow.Render,
            Role.Multimedia);

        _lastMuted = _device.AudioEndpointVolume.Mute;

        _notificationHandler = data =>
        {
            // MasterVolume is a 0 to 1 scalar, so 0.35 becomes 35.
            var volumePercent = data.MasterVolume * 100f;
            var muted = data.Muted;

            VolumeChanged?.Invoke(this, volumePercent);

            if (_lastMuted == muted)
            {
                return;
            }

            _lastMuted = muted;
            MuteChanged?.Invoke(this, muted);
        };

        _device.AudioEndpointVolume.OnVolumeNotification += _notificationHandler;
    }

    public void Dispose()
    {
        _device.AudioEndpointVolume.OnVolumeNotification -= _notificationHandler;
        _device.Dispose();
        _enumerator.Dispose();
    }
}

// Stand-in for NAudio.CoreAudioApi.AudioEndpointVolume, AudioEndpointVolumeNotificationDelegate and
// AudioVolumeNotificationData (NAudio.Wasapi 3.3.0, Windows only: the real ones wrap the Core Audio
// IAudioEndpointVolume COM interface). Built only on non-Windows systems. The process holds one master
// level and one mute state, shared by every device handle, as the system's output device would be;
// a change made through any handle raises OnVolumeNotification on every handle that listens, on the
// thread that made the change.
namespace NAudio.CoreAudioApi;

public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

public class AudioVolumeNotificationData
{
    public AudioVolumeNotificationData(bool muted, float masterVolume)
    {
        Muted = muted;
        MasterVolume = masterVolume;
    }

    public bool Muted { get; }

    public float MasterVolume { get; }
}

public class AudioEndpointVolume
{
    private static readonly Lock DeviceLock = new();
    private static readonly List<AudioEndpointVolume> Listening = [];
    private static float _masterVolumeLevelScalar = 0.5f;
    private static bool _mute;

    private AudioEndpointVolumeNotificationDelegate? _onVolumeNotification;

    public event AudioEndpointVolumeNotificationDelegate? OnVolumeNotification
    {
        add
        {
            using (DeviceLock.EnterScope())
            {
                _onVolumeNotification += value;

                if (!Listening.Contains(this))
                {
                    Listening.Add(this);
                }
            }
        }
        remove
        {
            using (DeviceLock.EnterScope())
            {
                _onVolumeNotification -= value;

                if (_onVolumeNotification == null)
                {
                    Listening.Remove(this);
                }
            }
        }
    }

    /// <summary>
    /// 0.0 to 1.0; like the device, a value outside that range is refused.
    /// </summary>
    public float MasterVolumeLevelScalar
    {
        get
        {
            using (DeviceLock.EnterScope())
            {
                return _masterVolumeLevelScalar;
            }
        }
        set
        {
            if (value is < 0f or > 1f)
            {
                throw new ArgumentException("Volume level must be between 0.0 and 1.0", nameof(value));
            }

            Change(value, null);
        }
    }

    public bool Mute
    {
        get
        {
            using (DeviceLock.EnterScope())
            {
                return _mute;
            }
        }
        set => Change(null, value);
    }

    internal void Release()
    {
        using (DeviceLock.EnterScope())
        {
            _onVolumeNotification = null;
            Listening.Remove(this);
        }
    }

    /// <summary>
    /// As on Windows, only a call that changes the level or the mute state notifies the listeners.
    /// </summary>
    private static void Change(float? level, bool? mute)
    {
        AudioVolumeNotificationData data;
        List<AudioEndpointVolumeNotificationDelegate> handlers = [];

        using (DeviceLock.EnterScope())
        {
            if ((level ?? _masterVolumeLevelScalar) == _masterVolumeLevelScalar && (mute ?? _mute) == _mute)
            {
                return;
            }

            _masterVolumeLevelScalar = level ?? _masterVolumeLevelScalar;
            _mute = mute ?? _mute;
            data = new AudioVolumeNotificationData(_mute, _masterVolumeLevelScalar);

            foreach (var endpointVolume in Listening)
            {
                if (endpointVolume._onVolumeNotification != null)
                {
                    handlers.Add(endpointVolume._onVolumeNotification);
                }
            }
        }

        // Raised outside the lock, so a handler may read or set the volume again.
        foreach (var handler in handlers)
        {
            handler(data);
        }
    }
}

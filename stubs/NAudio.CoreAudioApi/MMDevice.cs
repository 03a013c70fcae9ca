// Stand-in for NAudio.CoreAudioApi.MMDevice (NAudio.Wasapi 3.3.0, Windows only). Built only on
// non-Windows systems: a handle on the one stand-in output device, whose volume and mute state are
// shared by every handle (see AudioEndpointVolume.cs).
namespace NAudio.CoreAudioApi;

public class MMDevice : IDisposable
{
    public AudioEndpointVolume AudioEndpointVolume { get; } = new();

    /// <summary>
    /// Like releasing the COM device, this drops the notification handlers still registered through
    /// this handle.
    /// </summary>
    public void Dispose()
    {
        AudioEndpointVolume.Release();
    }
}

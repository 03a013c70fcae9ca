// Stand-in for NAudio.CoreAudioApi.MMDeviceEnumerator, DataFlow and Role (NAudio.Wasapi 3.3.0, Windows
// only: the real enumerator is a Core Audio COM object). Built only on non-Windows systems, where it
// hands out the one stand-in output device; see AudioEndpointVolume.cs.
namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render = 0
}

public enum Role
{
    Multimedia = 1
}

public class MMDeviceEnumerator : IDisposable
{
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        return new MMDevice();
    }

    public void Dispose()
    {
    }
}

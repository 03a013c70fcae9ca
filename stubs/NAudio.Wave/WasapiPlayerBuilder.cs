// Stand-in for NAudio.Wave.WasapiPlayerBuilder (NAudio.Wasapi 3.3.0, Windows only). Built only on
// non-Windows systems: Build() gives the WasapiPlayer stand-in for the default output device.
namespace NAudio.Wave;

public class WasapiPlayerBuilder
{
    public WasapiPlayer Build()
    {
        return new WasapiPlayer();
    }
}

// Stand-in for NAudio.Wave.MediaFoundationReader (NAudio.Wasapi 3.3.0, Windows only: the real reader
// decodes through Windows Media Foundation). Built only on non-Windows systems, where it decodes MPEG
// audio (MP3) with NLayer's MpegFile and gives IEEE float samples.
using NLayer;

namespace NAudio.Wave;

public class MediaFoundationReader : WaveStream
{
    private readonly MpegFile _mpegFile;

    public MediaFoundationReader(string file)
    {
        _mpegFile = new MpegFile(file);
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_mpegFile.SampleRate, _mpegFile.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    /// <summary>
    /// In bytes of decoded float samples, as are Position and Read.
    /// </summary>
    public override long Length => _mpegFile.Length;

    public override long Position
    {
        get => _mpegFile.Position;
        set => _mpegFile.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return _mpegFile.ReadSamples(buffer, offset, count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _mpegFile.Dispose();
        }

        base.Dispose(disposing);
    }
}

// Stand-in for NAudio.Wave.AudioFileReader (NAudio 3.3.0, the Windows package; NAudio.Core does not
// hold it). Built only on non-Windows systems. Like the real one it picks a reader by the file's
// extension: WAV and AIFF through NAudio.Core's readers, anything else through the MediaFoundationReader
// stand-in (MPEG audio); the samples are passed on in the reader's own format.
namespace NAudio.Wave;

public class AudioFileReader : WaveStream
{
    private readonly WaveStream _reader;

    public AudioFileReader(string fileName)
    {
        _reader = Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".wav" => new WaveFileReader(fileName),
            ".aif" or ".aiff" => new AiffFileReader(fileName),
            _ => new MediaFoundationReader(fileName)
        };
    }

    public override WaveFormat WaveFormat => _reader.WaveFormat;

    public override long Length => _reader.Length;

    public override long Position
    {
        get => _reader.Position;
        set => _reader.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return _reader.Read(buffer, offset, count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _reader.Dispose();
        }

        base.Dispose(disposing);
    }
}

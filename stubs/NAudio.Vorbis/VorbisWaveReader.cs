// Stand-in for NAudio.Vorbis.VorbisWaveReader (the NAudio.Vorbis package is not served here).
// Decodes an Ogg Vorbis file through NVorbis and serves it as 32-bit float PCM.
using NAudio.Wave;
using NVorbis;

namespace NAudio.Vorbis;

public sealed class VorbisWaveReader : WaveStream
{
    private readonly VorbisReader _reader;
    private readonly WaveFormat _waveFormat;
    private float[] _samples = [];

    public VorbisWaveReader(string fileName)
    {
        _reader = new VorbisReader(fileName);
        _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_reader.SampleRate, _reader.Channels);
    }

    public override WaveFormat WaveFormat => _waveFormat;

    public override long Length => _reader.TotalSamples * _waveFormat.BlockAlign;

    public override long Position
    {
        get => _reader.SamplePosition * _waveFormat.BlockAlign;
        set => _reader.SamplePosition = Math.Clamp(value, 0, Length) / _waveFormat.BlockAlign;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Whole sample frames only, so channels stay aligned.
        int floats = count / _waveFormat.BlockAlign * _reader.Channels;
        if (floats <= 0)
        {
            return 0;
        }
        if (_samples.Length < floats)
        {
            _samples = new float[floats];
        }
        int read = _reader.ReadSamples(_samples, 0, floats);
        int bytes = read * sizeof(float);
        Buffer.BlockCopy(_samples, 0, buffer, offset, bytes);
        return bytes;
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

// Part of the AnimatedImage stand-in: a FrameRenderer decoding through Skia's codec (the one
// Avalonia draws with) into a WriteableBitmap.
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace AnimatedImage;

internal sealed class CodecFrameRenderer : FrameRenderer
{
    // Frames of 10 ms or less play at 100 ms, as browsers do.
    private static readonly TimeSpan ShortestDelay = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(100);

    private readonly byte[] _data;
    private readonly SKData _skData;
    private readonly SKCodec _codec;
    private readonly SKImageInfo _info;
    private readonly SKCodecFrameInfo[] _frameInfo;
    private readonly FrameRenderFrame[] _frames;
    private readonly WriteableBitmap _bitmap;
    private readonly BitmapFace _face;
    private readonly int _repeatCount;
    private int _bufferFrame = -1;

    private CodecFrameRenderer(byte[] data, SKData skData, SKCodec codec)
    {
        _data = data;
        _skData = skData;
        _codec = codec;
        _info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        _frameInfo = codec.FrameInfo;
        int count = Math.Max(1, _frameInfo.Length);
        _frames = new FrameRenderFrame[count];
        var begin = TimeSpan.Zero;
        for (int index = 0; index < count; index++)
        {
            var delay = index < _frameInfo.Length ? TimeSpan.FromMilliseconds(_frameInfo[index].Duration) : TimeSpan.Zero;
            if (count > 1 && delay <= ShortestDelay)
            {
                delay = DefaultDelay;
            }
            _frames[index] = new FrameRenderFrame(0, 0, _info.Width, _info.Height, begin, begin + delay);
            begin += delay;
        }
        // Skia counts extra plays, -1 meaning without end.
        _repeatCount = codec.RepetitionCount < 0 ? 0 : codec.RepetitionCount + 1;
        _bitmap = new WriteableBitmap(new PixelSize(_info.Width, _info.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        _face = new BitmapFace(_bitmap);
        ProcessFrame(0);
    }

    public static CodecFrameRenderer? TryCreate(byte[] data)
    {
        var skData = SKData.CreateCopy(data);
        var codec = SKCodec.Create(skData);
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
        {
            codec?.Dispose();
            skData.Dispose();
            return null;
        }
        return new CodecFrameRenderer(data, skData, codec);
    }

    public override int CurrentIndex => _bufferFrame;
    public override int FrameCount => _frames.Length;
    public override int RepeatCount => _repeatCount;
    public override TimeSpan Duration => _frames[^1].End;
    public override IBitmapFace Current => _face;
    public override FrameRenderFrame this[int index] => _frames[index];

    public override void ProcessFrame(int frameIndex)
    {
        if (frameIndex == _bufferFrame)
        {
            return;
        }
        using var buffer = _bitmap.Lock();
        Decode(frameIndex, buffer.Address, buffer.RowBytes);
    }

    public override Task ProcessFrameAsync(int frameIndex)
    {
        ProcessFrame(frameIndex);
        return Task.CompletedTask;
    }

    public override TimeSpan GetStartTime(int index) => _frames[index].Begin;

    public override FrameRenderer Clone() =>
        TryCreate(_data) ?? throw new InvalidOperationException("The image can no longer be decoded.");

    protected override void DisposeManagedResource()
    {
        _codec.Dispose();
        _skData.Dispose();
        _bitmap.Dispose();
    }

    // A frame that builds on an earlier one is drawn over it: the frame already in the buffer when
    // it may serve, else the required frame decoded first.
    private void Decode(int frameIndex, IntPtr address, int rowBytes)
    {
        int required = frameIndex < _frameInfo.Length ? _frameInfo[frameIndex].RequiredFrame : -1;
        int prior = -1;
        if (required >= 0)
        {
            bool bufferServes = _bufferFrame >= required && _bufferFrame < frameIndex
                && _frameInfo[_bufferFrame].DisposalMethod != SKCodecAnimationDisposalMethod.RestorePrevious;
            if (!bufferServes)
            {
                Decode(required, address, rowBytes);
            }
            prior = _bufferFrame;
        }
        var result = _codec.GetPixels(_info, address, rowBytes, new SKCodecOptions(frameIndex, prior));
        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput && prior != required)
        {
            Decode(required, address, rowBytes);
            _codec.GetPixels(_info, address, rowBytes, new SKCodecOptions(frameIndex, required));
        }
        _bufferFrame = frameIndex;
    }
}

internal sealed class BitmapFace(WriteableBitmap bitmap) : IBitmapFace
{
    public WriteableBitmap Bitmap { get; } = bitmap;
}

// Stand-in for AnimatedImage.FrameRenderer (the AnimatedImage packages are not served here): draws
// the frames of one animated image, one at a time, into Current.
namespace AnimatedImage;

public abstract class FrameRenderer : IDisposable
{
    private bool _disposed;

    public abstract int CurrentIndex { get; }
    public abstract int FrameCount { get; }
    // How many times the animation plays; 0 means without end.
    public abstract int RepeatCount { get; }
    // Length of one play.
    public abstract TimeSpan Duration { get; }
    public abstract IBitmapFace Current { get; }
    public abstract FrameRenderFrame this[int index] { get; }

    public abstract void ProcessFrame(int frameIndex);
    public abstract Task ProcessFrameAsync(int frameIndex);
    public abstract TimeSpan GetStartTime(int index);
    public abstract FrameRenderer Clone();

    protected virtual void DisposeManagedResource()
    {
    }

    void IDisposable.Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        DisposeManagedResource();
    }
}

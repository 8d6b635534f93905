// Stand-in for AnimatedImage.Avalonia.AnimatedImageSource (the AnimatedImage packages are not
// served here): where an animated image comes from.
using AnimatedImage;

namespace AnimatedImage.Avalonia;

public abstract record AnimatedImageSource
{
    // A seekable stream of the image file; the caller disposes it.
    public abstract Stream? SourceSeekable { get; }

    // A renderer for the image, or null when it cannot be read or decoded.
    public abstract FrameRenderer? TryCreate();
}

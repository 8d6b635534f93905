// Stand-in for AnimatedImage.Avalonia.AnimatedImageSourceUri (the AnimatedImage packages are not
// served here): an animated image from a file or avares:// address.
using AnimatedImage;
using global::Avalonia.Platform;

namespace AnimatedImage.Avalonia;

public record AnimatedImageSourceUri(Uri Uri) : AnimatedImageSource
{
    public override Stream? SourceSeekable
    {
        get
        {
            using var stream = Open();
            if (stream is null)
            {
                return null;
            }
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }
    }

    public override FrameRenderer? TryCreate()
    {
        try
        {
            using var stream = SourceSeekable;
            return stream is null ? null : CodecFrameRenderer.TryCreate(((MemoryStream)stream).ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private Stream? Open()
    {
        if (Uri.IsAbsoluteUri && Uri.IsFile)
        {
            return File.OpenRead(Uri.LocalPath);
        }
        if (Uri.IsAbsoluteUri && Uri.Scheme == "avares")
        {
            return AssetLoader.Exists(Uri) ? AssetLoader.Open(Uri) : null;
        }
        return null;
    }
}

// Stand-in for AnimatedImage.FrameRenderFrame (the AnimatedImage packages are not served here):
// where one frame sits and when it shows, from the start of one play.
namespace AnimatedImage;

public class FrameRenderFrame
{
    public FrameRenderFrame(int x, int y, int width, int height, TimeSpan begin, TimeSpan end)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        Begin = begin;
        End = end;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
    public TimeSpan Begin { get; }
    public TimeSpan End { get; }
}

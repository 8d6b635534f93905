// Stand-in for AnimatedImage.IBitmapFace (the AnimatedImage packages are not served here): the
// picture a FrameRenderer currently shows.
namespace AnimatedImage;

public interface IBitmapFace
{
}

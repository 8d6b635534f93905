// Stand-in for AnimatedImage.Avalonia.RepeatBehavior (the AnimatedImage packages are not served
// here). The default plays as often as the image itself says.
namespace AnimatedImage.Avalonia;

public readonly struct RepeatBehavior
{
    private RepeatBehavior(bool forever)
    {
        IsForever = forever;
    }

    public static RepeatBehavior Forever => new(true);

    internal bool IsForever { get; }
}

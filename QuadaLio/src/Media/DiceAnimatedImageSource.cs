/*
 * Wraps an animated image source so that the six built-in dice GIFs hold their last frame for an
 * extra fixed time. ForUrl passes every other URL's source through unchanged and wraps only those
 * that IsBuiltInDice accepts. TryCreate builds the inner renderer and wraps it in
 * ResultHoldRenderer when it has more than one frame. That renderer forwards every call to the
 * inner renderer, except Duration and the timing of the last frame, which it stretches by
 * ResultHold.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AnimatedImage;
using AnimatedImage.Avalonia;

namespace QuadaLio.Media;

internal sealed record DiceAnimatedImageSource(AnimatedImageSource Inner) : AnimatedImageSource
{
    /// <summary>
    /// Time added after the last frame begins, so the rolled face stays visible before the
    /// animation counts as finished.
    /// </summary>
    internal static readonly TimeSpan ResultHold = TimeSpan.FromSeconds(2);

    internal static AnimatedImageSource ForUrl(string url, AnimatedImageSource source)
    {
        if (!IsBuiltInDice(url))
        {
            return source;
        }

        return new DiceAnimatedImageSource(source);
    }

    internal static bool IsBuiltInDice(string url)
    {
        // Only absolute avares URIs on this host qualify, compared case-insensitively. Plain file
        // paths and unparseable strings return false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            !uri.Scheme.Equals("avares", StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals("QuadaLio.Presentation", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Accepts exactly the paths /Assets/Game/Dice/1.gif through 6.gif, ignoring case, so for
        // example /Assets/Game/Dice/7.gif is rejected.
        for (int value = 1; value <= 6; value++)
        {
            if (uri.AbsolutePath.Equals($"/Assets/Game/Dice/{value}.gif", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public override Stream? SourceSeekable => Inner.SourceSeekable;

    public override FrameRenderer? TryCreate()
    {
        FrameRenderer? renderer = Inner.TryCreate();
        // A null or single-frame renderer is returned unwrapped, which also means FrameCount - 1
        // in the wrapper always points at a real frame of an animation.
        return renderer is null || renderer.FrameCount <= 1 ? renderer : new ResultHoldRenderer(renderer);
    }

    internal sealed class ResultHoldRenderer(FrameRenderer inner) : FrameRenderer
    {
        public override int CurrentIndex => inner.CurrentIndex;
        public override int FrameCount => inner.FrameCount;
        public override int RepeatCount => inner.RepeatCount;
        /// <summary>
        /// For example, a last frame beginning at 1.2 s gives a total duration of 3.2 s.
        /// </summary>
        public override TimeSpan Duration => inner[FrameCount - 1].Begin + ResultHold;
        public override IBitmapFace Current => inner.Current;

        public override FrameRenderFrame this[int index]
        {
            get
            {
                FrameRenderFrame frame = inner[index];
                // Only the last frame is rebuilt. Its final argument is this renderer's Duration,
                // which already includes the frame's begin time plus ResultHold.
                return index != FrameCount - 1
                    ? frame
                    : new FrameRenderFrame(frame.X, frame.Y, frame.Width, frame.Height, frame.Begin, Duration);
            }
        }

        public override void ProcessFrame(int frameIndex) => inner.ProcessFrame(frameIndex);
        public override Task ProcessFrameAsync(int frameIndex) => inner.ProcessFrameAsync(frameIndex);
        public override TimeSpan GetStartTime(int index) => inner.GetStartTime(index);
        /// <summary>
        /// Clones are wrapped again so that copies keep the hold.
        /// </summary>
        public override FrameRenderer Clone() => new ResultHoldRenderer(inner.Clone());
        /// <summary>
        /// The wrapper owns the inner renderer, so disposing it disposes the inner one as well.
        /// </summary>
        protected override void DisposeManagedResource() => ((IDisposable)inner).Dispose();
    }
}

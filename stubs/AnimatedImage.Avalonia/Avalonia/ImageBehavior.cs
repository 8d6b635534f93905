// Stand-in for AnimatedImage.Avalonia.ImageBehavior (the AnimatedImage packages are not served
// here): attached properties that play an AnimatedImageSource in an Image.
using AnimatedImage;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Threading;

namespace AnimatedImage.Avalonia;

public sealed class ImageBehavior
{
    public static readonly AttachedProperty<AnimatedImageSource?> AnimatedSourceProperty =
        AvaloniaProperty.RegisterAttached<ImageBehavior, Image, AnimatedImageSource?>("AnimatedSource");

    public static readonly AttachedProperty<RepeatBehavior> RepeatBehaviorProperty =
        AvaloniaProperty.RegisterAttached<ImageBehavior, Image, RepeatBehavior>("RepeatBehavior");

    private static readonly AttachedProperty<Animator?> AnimatorProperty =
        AvaloniaProperty.RegisterAttached<ImageBehavior, Image, Animator?>("Animator");

    static ImageBehavior()
    {
        AnimatedSourceProperty.Changed.AddClassHandler<Image>((image, _) => Restart(image));
    }

    private ImageBehavior()
    {
    }

    public static void SetAnimatedSource(Image image, AnimatedImageSource? value) =>
        image.SetValue(AnimatedSourceProperty, value);

    public static void SetRepeatBehavior(Image image, RepeatBehavior value) =>
        image.SetValue(RepeatBehaviorProperty, value);

    private static void Restart(Image image)
    {
        image.GetValue(AnimatorProperty)?.Dispose();
        image.ClearValue(AnimatorProperty);
        var renderer = image.GetValue(AnimatedSourceProperty)?.TryCreate();
        if (renderer is not null)
        {
            image.SetValue(AnimatorProperty, new Animator(image, renderer));
        }
    }

    // Shows the frame due at each moment, from the image's own frame times.
    private sealed class Animator : IDisposable
    {
        private readonly Image _image;
        private readonly FrameRenderer _renderer;
        private readonly DispatcherTimer _timer;
        private DateTime _started;
        private bool _finished;

        public Animator(Image image, FrameRenderer renderer)
        {
            _image = image;
            _renderer = renderer;
            _timer = new DispatcherTimer(DispatcherPriority.Render);
            _timer.Tick += OnTick;
            _image.AttachedToVisualTree += OnAttached;
            _image.DetachedFromVisualTree += OnDetached;
            Show(0);
            _started = DateTime.UtcNow;
            if (TopLevel.GetTopLevel(_image) is not null)
            {
                Schedule(TimeSpan.Zero);
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
            _image.AttachedToVisualTree -= OnAttached;
            _image.DetachedFromVisualTree -= OnDetached;
            if (_renderer.Current is BitmapFace face && ReferenceEquals(_image.Source, face.Bitmap))
            {
                _image.Source = null;
            }
            ((IDisposable)_renderer).Dispose();
        }

        private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            _started = DateTime.UtcNow;
            _finished = false;
            Schedule(TimeSpan.Zero);
        }

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => _timer.Stop();

        private void OnTick(object? sender, EventArgs e)
        {
            _timer.Stop();
            var duration = _renderer.Duration;
            int count = _renderer.FrameCount;
            if (_finished || count <= 1 || duration <= TimeSpan.Zero)
            {
                return;
            }
            var elapsed = DateTime.UtcNow - _started;
            long play = elapsed.Ticks / duration.Ticks;
            int plays = _image.GetValue(RepeatBehaviorProperty).IsForever ? 0 : _renderer.RepeatCount;
            if (plays > 0 && play >= plays)
            {
                Show(count - 1);
                _finished = true;
                return;
            }
            var position = TimeSpan.FromTicks(elapsed.Ticks % duration.Ticks);
            int index = count - 1;
            for (int i = 0; i < count; i++)
            {
                if (position < _renderer[i].End)
                {
                    index = i;
                    break;
                }
            }
            Show(index);
            Schedule(_renderer[index].End - position);
        }

        private void Schedule(TimeSpan delay)
        {
            _timer.Interval = delay < TimeSpan.FromMilliseconds(10) ? TimeSpan.FromMilliseconds(10) : delay;
            _timer.Start();
        }

        private void Show(int index)
        {
            _renderer.ProcessFrame(index);
            if (_renderer.Current is not BitmapFace face)
            {
                return;
            }
            if (ReferenceEquals(_image.Source, face.Bitmap))
            {
                _image.InvalidateVisual();
            }
            else
            {
                _image.Source = face.Bitmap;
            }
        }
    }
}

/*
 * Code-behind for a moments feed that passes pointer, click and key events from feed cards, media,
 * like buttons, the composer and the comment box to the ShellViewModel found in DataContext. It
 * finds the feed list's inner ScrollViewer and asks the view model for more moments when the
 * viewport nears the bottom, with a flag that stops loads from overlapping. A like click runs the
 * toggle command and then spawns five floating chips on a canvas. Each chip runs its own
 * dispatcher timer and is removed from the canvas when its animation ends. File pickers turn the
 * chosen files into local paths and hand them to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QuadaLio.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class MomentsView : UserControl
{
    /// <summary>
    /// Parsed once and shared by every chip, both for the whole heart and as the base of the broken
    /// heart.
    /// </summary>
    private static readonly StreamGeometry LikeFeedbackIcon = StreamGeometry.Parse(
        "M12 21.2 L10.6 19.9 C5.6 15.4 2.5 12.6 2.5 8.8 C2.5 5.7 4.9 3.5 7.9 3.5 C9.6 3.5 11.1 4.3 12 5.5 C12.9 4.3 14.4 3.5 16.1 3.5 C19.1 3.5 21.5 5.7 21.5 8.8 C21.5 12.6 18.4 15.4 13.4 19.9 Z");
    /// <summary>
    /// Stroked in white over the heart to draw the crack on unlike chips.
    /// </summary>
    private static readonly StreamGeometry BrokenHeartCrackIcon = StreamGeometry.Parse(
        "M12 4 L10.2 9.2 L13.4 9.2 L11 15.2 L14.6 15.2 L12 21");
    private static readonly IBrush LikeFeedbackBrush = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush LikeFeedbackBackgroundBrush = new SolidColorBrush(Color.Parse("#FEE2E2"));
    private static readonly IBrush LikeFeedbackBorderBrush = new SolidColorBrush(Color.Parse("#FCA5A5"));
    /// <summary>
    /// The ScrollViewer currently subscribed to, kept so its handler can be removed before
    /// switching to another instance or on detach.
    /// </summary>
    private ScrollViewer? _feedScrollViewer;
    /// <summary>
    /// True while a paging load is awaited, so repeated ScrollChanged events near the bottom do not
    /// start a second load.
    /// </summary>
    private bool _isPagingFromScroll;

    public MomentsView()
    {
        InitializeComponent();
        UseMomentTemplates();
        // Attaching is tried both here and when the list template applies, because the
        // ScrollViewer is only found once the template has built it.
        AttachedToVisualTree += (_, _) => AttachScrollViewer();
        MomentFeedListBox.TemplateApplied += (_, _) => AttachScrollViewer();
        // Unsubscribes so a view that has left the tree stops paging.
        DetachedFromVisualTree += (_, _) => DetachScrollViewer();
    }

    private void AttachScrollViewer()
    {
        // Yields null until the list box template has created its visual children.
        var scrollViewer = MomentFeedListBox.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        // Repeat calls for the same instance return early, so the handler is never subscribed
        // twice.
        if (scrollViewer == null || ReferenceEquals(scrollViewer, _feedScrollViewer))
        {
            return;
        }

        // Drops any earlier subscription before the new ScrollViewer is adopted.
        DetachScrollViewer();
        _feedScrollViewer = scrollViewer;
        _feedScrollViewer.ScrollChanged += OnFeedScrollChanged;
    }

    private void DetachScrollViewer()
    {
        if (_feedScrollViewer != null)
        {
            _feedScrollViewer.ScrollChanged -= OnFeedScrollChanged;
            _feedScrollViewer = null;
        }

        _isPagingFromScroll = false;
    }

    private async void OnFeedScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Paging starts when the viewport bottom is within 240 of the content end. With Extent
        // 2000 and Viewport 600, Offset 1160 gives 1760, which is not below 1760, so it loads.
        // Offset 1100 gives 1700, so it returns.
        if (sender is not ScrollViewer scrollViewer ||
            DataContext is not ShellViewModel viewModel ||
            _isPagingFromScroll ||
            scrollViewer.Offset.Y + scrollViewer.Viewport.Height < scrollViewer.Extent.Height - 240)
        {
            return;
        }

        _isPagingFromScroll = true;
        try
        {
            await viewModel.LoadMoreMomentsAsync();
        }
        finally
        {
            // Cleared in finally so a failed load does not leave paging blocked for good.
            _isPagingFromScroll = false;
        }
    }

    private void OnMomentImagePressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left presses open the preview; marking the event handled keeps handlers further up
        // the route from also acting on it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            sender is Control control &&
            control.DataContext is MomentMediaItemViewModel item)
        {
            MediaPreviewService.OpenImage(control, item.ImageUrl);
            e.Handled = true;
        }
    }

    private void OnMomentCardPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            sender is Control control &&
            control.DataContext is MomentItemViewModel item &&
            DataContext is ShellViewModel viewModel)
        {
            viewModel.SelectedMoment = item;
            e.Handled = true;
        }
    }

    private void OnMomentLikeButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control source ||
            source.DataContext is not MomentItemViewModel item ||
            DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        // Read before the command runs because the toggle flips IsLiked, and reading it afterwards
        // would invert the chip sign.
        var delta = item.IsLiked ? -1 : 1;
        viewModel.ToggleMomentLikeCommand.Execute(item);
        ShowLikeFeedback(source, delta);
        e.Handled = true;
    }

    private void OnMomentVideoPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            sender is Control control &&
            control.DataContext is MomentItemViewModel item &&
            item.Video != null)
        {
            MediaPreviewService.OpenVideo(control, item.Video.VideoUrl);
            e.Handled = true;
        }
    }

    private void OnSelectedMomentVideoPressed(object? sender, PointerPressedEventArgs e)
    {
        // Requires a selected moment that has a video; otherwise the press is left unhandled.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            sender is Control control &&
            DataContext is ShellViewModel viewModel &&
            viewModel.SelectedMoment is { Video: not null } selectedMoment)
        {
            MediaPreviewService.OpenVideo(control, viewModel.SelectedMoment.Video.VideoUrl);
            e.Handled = true;
        }
    }

    private async void OnPickMomentImagesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider == null)
        {
            return;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择图片",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("图片")
                {
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.bmp", "*.heic", "*.heif" },
                    AppleUniformTypeIdentifiers = new[] { "public.image" },
                    MimeTypes = new[] { "image/*" }
                }
            }
        });

        // A cancelled dialog yields no files, so an empty list is passed on. Files without a local
        // path are dropped.
        var paths = files
            .Select(file => file.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToList();
        await viewModel.AddMomentImageFilesAsync(paths);
        e.Handled = true;
    }

    private async void OnPickMomentVideoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider == null)
        {
            return;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择视频",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("视频")
                {
                    Patterns = new[] { "*.mp4", "*.mov", "*.m4v", "*.avi", "*.wmv", "*.flv", "*.mkv", "*.webm", "*.ts", "*.3gp" },
                    AppleUniformTypeIdentifiers = new[] { "public.movie", "public.video" },
                    MimeTypes = new[] { "video/*" }
                }
            }
        });

        // Only the first file is used; a cancel or a non-local file gives a null path, and nothing
        // is added.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            await viewModel.AddMomentVideoFileAsync(path);
        }

        e.Handled = true;
    }

    private void OnComposerOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        (DataContext as ShellViewModel)?.CloseMomentComposerCommand.Execute(null);
        e.Handled = true;
    }

    private void OnComposerCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // Swallows presses on the composer card so they do not reach handlers higher up the route,
        // such as the overlay close handler when the card is nested inside it.
        e.Handled = true;
    }

    private void OnCommentInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Plain Enter submits. With Shift or Control held, or when the command cannot execute, the
        // key is left for the text box.
        if (e.Key == Key.Enter &&
            (e.KeyModifiers & (KeyModifiers.Shift | KeyModifiers.Control)) == 0 &&
            DataContext is ShellViewModel viewModel &&
            viewModel.SubmitMomentCommentCommand.CanExecute(null))
        {
            e.Handled = true;
            viewModel.SubmitMomentCommentCommand.Execute(null);
        }
    }

    private void ShowLikeFeedback(Control source, int delta)
    {
        // Anchors the burst at the horizontal centre and a quarter of the way down the button, in
        // canvas coordinates. If no translation is possible, it falls back to the button's own
        // bounds position.
        var origin = source.TranslatePoint(
                new Point(
                    Math.Max(0, source.Bounds.Width * 0.5),
                    Math.Max(0, source.Bounds.Height * 0.25)),
                MomentLikeFeedbackCanvas)
            ?? new Point(source.Bounds.X, source.Bounds.Y);
        // One horizontal offset per chip: four spread out and the last one centred.
        var offsets = new[] { -28.0, -12.0, 7.0, 23.0, 0.0 };

        for (var index = 0; index < offsets.Length; index++)
        {
            var chip = CreateLikeFeedbackChip(delta);
            var transform = new TranslateTransform();
            chip.RenderTransform = transform;
            MomentLikeFeedbackCanvas.Children.Add(chip);
            // Measured after being added so DesiredSize holds real values for the centring below.
            chip.Measure(Size.Infinity);

            var size = chip.DesiredSize;
            Canvas.SetLeft(chip, origin.X - size.Width * 0.5 + offsets[index]);
            // Odd-index chips start 8 lower to stagger the burst. For a 60×28 chip at index 1 with
            // origin (100, 50), left is 100−30−12=58 and top is 50−28−4+8=26.
            Canvas.SetTop(chip, origin.Y - size.Height - 4 + (index % 2 == 0 ? 0 : 8));
            AnimateLikeFeedback(chip, transform, index);
        }
    }

    private Border CreateLikeFeedbackChip(int delta)
    {
        var transform = new TranslateTransform();
        var chip = new Border
        {
            CornerRadius = new CornerRadius(18),
            Padding = new Avalonia.Thickness(9, 5),
            Background = LikeFeedbackBackgroundBrush,
            BorderBrush = LikeFeedbackBorderBrush,
            BorderThickness = new Avalonia.Thickness(1),
            Opacity = 1,
            RenderTransform = transform,
            RenderTransformOrigin = RelativePoint.Center
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A negative delta draws the broken heart and "-1"; any other value draws the whole heart
        // and "+1".
        content.Children.Add(CreateLikeFeedbackHeart(delta < 0));
        content.Children.Add(new TextBlock
        {
            Text = delta > 0 ? "+1" : "-1",
            Foreground = LikeFeedbackBrush,
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        chip.Child = content;
        return chip;
    }

    private static Control CreateLikeFeedbackHeart(bool isBroken)
    {
        if (!isBroken)
        {
            return new PathIcon
            {
                Width = 17,
                Height = 17,
                Data = LikeFeedbackIcon,
                Foreground = LikeFeedbackBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // The broken heart stacks a slightly larger heart and the white crack stroke in one grid
        // cell.
        var overlay = new Grid
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        overlay.Children.Add(new PathIcon
        {
            Width = 18,
            Height = 18,
            Data = LikeFeedbackIcon,
            Foreground = LikeFeedbackBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        overlay.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = BrokenHeartCrackIcon,
            Stroke = Brushes.White,
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = null,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return overlay;
    }

    private void AnimateLikeFeedback(Control chip, TranslateTransform transform, int index)
    {
        // Each chip has its own timer ticking about every 16 ms. Starts are staggered by 42 ms per
        // index, so index 4 begins at 168 ms, and every chip runs 820 ms after its delay.
        var startedAt = DateTimeOffset.UtcNow;
        var delay = TimeSpan.FromMilliseconds(index * 42);
        var duration = TimeSpan.FromMilliseconds(820);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += OnTick;
        timer.Start();

        void OnTick(object? sender, EventArgs args)
        {
            // Until its delay has passed, the chip is kept invisible.
            var elapsed = DateTimeOffset.UtcNow - startedAt - delay;
            if (elapsed < TimeSpan.Zero)
            {
                chip.Opacity = 0;
                return;
            }

            var progress = Math.Clamp(elapsed.TotalMilliseconds / duration.TotalMilliseconds, 0, 1);
            // Cubic ease-out: progress 0.5 gives 0.875, so for index 2 the chip rises to
            // −52×0.875=−45.5.
            var eased = 1 - Math.Pow(1 - progress, 3);
            transform.Y = -(42 + index * 5) * eased;
            // Sideways wobble whose amplitude grows with the index, phase-shifted so chips do not
            // sway together.
            transform.X = Math.Sin(progress * Math.PI + index) * (5 + index);
            // Fully opaque for the first quarter, then fading linearly to zero; progress 0.625
            // gives opacity 0.5.
            chip.Opacity = progress < 0.25 ? 1 : Math.Max(0, 1 - (progress - 0.25) / 0.75);

            if (progress < 1)
            {
                return;
            }

            // At full progress the timer is stopped and unhooked and the chip is removed, so
            // finished chips do not pile up on the canvas.
            timer.Stop();
            timer.Tick -= OnTick;
            MomentLikeFeedbackCanvas.Children.Remove(chip);
        }
    }
}

/*
 * Animates one like-feedback chip on a timer: each tick moves it up and sideways through its
 * translate transform and fades it out, then stops the timer and removes the chip from the owner's
 * canvas once the duration is over.
 */
using QuadaLio.Controls;
using QuadaLio.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.VisualTree;
using SixLabors.ImageSharp.PixelFormats;
using System.Collections.Concurrent;
using SixLabors.ImageSharp;
using Image = Avalonia.Controls.Image;
using Avalonia.Controls.Primitives;

namespace QuadaLio.Views
{
    public partial class MomentsView : UserControl
    {
        /// <summary>
        /// Each use of this template builds a new VirtualizingStackPanel to serve as the items
        /// panel.
        /// </summary>
        private static readonly FuncTemplate<Panel> MomentsItemsPanel =
            new FuncTemplate<Panel>(() => new VirtualizingStackPanel());

        private sealed partial class LikeFeedbackAnimation
        {
            public DateTimeOffset startedAt;
            public TimeSpan delay;
            public TimeSpan duration;
            public TranslateTransform transform;
            public int index;
            public DispatcherTimer timer;
            public EventHandler tick;
            public MomentsView owner;
            public Control chip;

            internal void OnTick(object sender, EventArgs e)
            {
                // Time counts from startedAt plus delay, and the chip stays invisible until then.
                TimeSpan elapsed = DateTimeOffset.UtcNow - startedAt - delay;
                if (elapsed < TimeSpan.Zero)
                {
                    chip.Opacity = 0;
                    return;
                }

                double progress = Math.Clamp(elapsed.TotalMilliseconds / duration.TotalMilliseconds, 0, 1);
                // Cubic ease-out: progress 0.5 gives eased 0.875, so with index 0 the chip sits
                // 36.75 units up.
                double eased = 1 - Math.Pow(1 - progress, 3);
                transform.Y = -(42 + index * 5) * eased;
                // The index shifts the sine phase and widens the sway, so chips with different
                // indexes drift apart.
                transform.X = Math.Sin(progress * Math.PI + index) * (5 + index);
                // Opacity stays full for the first quarter, then fades linearly: progress 0.625
                // gives 0.5.
                chip.Opacity = progress < 0.25 ? 1 : Math.Max(0, 1 - (progress - 0.25) / 0.75);
                if (progress < 1)
                {
                    return;
                }

                // Cleanup runs only on the tick where progress reaches 1.
                timer.Stop();
                timer.Tick -= tick;
                owner.MomentLikeFeedbackCanvas.Children.Remove(chip);
            }
        }
    }
}

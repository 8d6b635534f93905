/*
 * Builds the moments feed's layout in code: a three-column grid for a moment's images, a
 * virtualizing list panel for the feed, and item templates that bind an image cell or wrapped text
 * to properties of whatever item they receive.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;

namespace QuadaLio.Views
{
    public partial class MomentsView : UserControl
    {
        /// <summary>
        /// A single static template is shared by every view, yet each use still creates a new grid.
        /// </summary>
        private static readonly FuncTemplate<Panel?> MomentImagesPanelTemplate =
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 3 });

        private static readonly FuncTemplate<Panel?> MomentsListPanelTemplate =
            new FuncTemplate<Panel?>(() => new VirtualizingStackPanel { CacheLength = 1.15 });

        /// <summary>
        /// This is an instance method because the press handler it wires belongs to this view.
        /// </summary>
        private FuncDataTemplate<object> CreateMomentImageTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var border = new Border();
                border.Classes.Add("moment-grid-image");
                // The final false means presses already marked handled by the image never reach
                // the handler.
                border.AddHandler(InputElement.PointerPressedEvent, OnMomentImagePressed,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                var image = new RemoteImageView();
                border.Child = image;
                // The items are typed as object, so the binding resolves ImageUrl by name at
                // runtime.
                image.Bind(RemoteImageView.ImageUrlProperty, new Binding("ImageUrl"));
                image.ImageStretch = Stretch.UniformToFill;

                return border;
            });
        }

        private static FuncDataTemplate<object> CreateMomentTextTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
                text.TextWrapping = TextWrapping.Wrap;
                // Dynamic resources let the size, spacing and colour follow resource changes made
                // at runtime.
                text.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
                text.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight18"));
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
                return text;
            });
        }
    }
}

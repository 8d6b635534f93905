/*
 * Builds the tile shown for each attachment in the moments view, exposed through a static data
 * template that the list uses to realize items. Each tile stacks an image preview, a kind label
 * and a footer with upload progress and a remove button. Item data arrives through bindings on the
 * tile's DataContext: PreviewUrl, IsVideo, KindText, ProgressText and IsUploading. Brushes and
 * font size come from resources, and removal is delegated to a command on the enclosing view's
 * DataContext.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using QuadaLio.ViewModels;
using QuadaLio.Controls;
using System.Text.Json;
using System.Security.Cryptography;
using Window = Avalonia.Controls.Window;

namespace QuadaLio.Views
{
    public partial class MomentsView : UserControl
    {
        /// <summary>
        /// The factory ignores both of its arguments and builds a new tile for every realized item;
        /// the item then becomes the tile's DataContext, so the path-only bindings below resolve
        /// against that attachment.
        /// </summary>
        private static readonly IDataTemplate MomentAttachmentTemplate =
            new FuncDataTemplate<object>((_, _) => BuildMomentAttachmentTile());

        private static Control BuildMomentAttachmentTile()
        {
            var tile = new Border
            {
                Width = 124,
                Height = 146,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 10, 10)
            };
            // GetResourceObservable resolves the key from wherever the tile sits in the logical
            // tree and pushes new values when resources change, so the brush follows later
            // resource changes rather than being fixed at construction.
            tile.Bind(Border.BackgroundProperty, tile.GetResourceObservable("SoftPanelBrush"));

            // The star row gives the preview whatever height the label and footer leave: 146 minus
            // 8 padding top and bottom leaves 130 pixels for all three rows.
            var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
            tile.Child = layout;

            // UniformToFill can make the image larger than the host, and ClipToBounds keeps that
            // overflow from drawing outside the preview area.
            var previewHost = new Border
            {
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true
            };
            previewHost.Bind(Border.BackgroundProperty, previewHost.GetResourceObservable("PanelBrush"));
            layout.Children.Add(previewHost);

            var previewGrid = new Grid();
            previewHost.Child = previewGrid;

            var preview = new RemoteImageView { ImageStretch = Stretch.UniformToFill };
            preview.Bind(RemoteImageView.ImageUrlProperty, new Binding("PreviewUrl"));
            previewGrid.Children.Add(preview);

            // Shares the preview grid's single cell, so the triangle badge sits centred over the
            // image, and only for items whose IsVideo is true.
            var playBadge = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = new ImmutableSolidColorBrush(0xCC0F172A),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new PathIcon
                {
                    Width = 15,
                    Height = 15,
                    Foreground = new ImmutableSolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Data = Geometry.Parse("M8 5 V19 L19 12 Z")
                }
            };
            playBadge.Bind(Visual.IsVisibleProperty, new Binding("IsVideo"));
            previewGrid.Children.Add(playBadge);

            var kindText = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(kindText, 1);
            kindText.Bind(TextBlock.TextProperty, new Binding("KindText"));
            kindText.Bind(TextBlock.FontSizeProperty, kindText.GetResourceObservable("AppFontSize11"));
            kindText.Bind(TextBlock.ForegroundProperty, kindText.GetResourceObservable("MutedInkBrush"));
            layout.Children.Add(kindText);

            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetRow(footer, 2);
            layout.Children.Add(footer);

            // Shown only while the item reports IsUploading.
            var progressText = new TextBlock();
            progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
            progressText.Bind(Visual.IsVisibleProperty, new Binding("IsUploading"));
            progressText.Bind(TextBlock.FontSizeProperty, progressText.GetResourceObservable("AppFontSize11"));
            progressText.Bind(TextBlock.ForegroundProperty, progressText.GetResourceObservable("BrandBlueBrush"));
            footer.Children.Add(progressText);

            var removeButton = new Button
            {
                MinHeight = 22,
                Padding = new Thickness(6, 0, 6, 0),
                Content = "移除"
            };
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add("moment-text-button");
            // The tile's own DataContext is the item, so the command is taken from the nearest
            // UserControl ancestor's DataContext; without such an ancestor or property, the button
            // gets no command.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveMomentAttachmentCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A path-less Binding yields the DataContext itself, handing the command the exact
            // attachment item to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            footer.Children.Add(removeButton);

            return tile;
        }
    }
}

/*
 * Builds the composer's expression picker as a scrollable stack: a download-status box with status
 * text, progress text and a thin progress bar, followed by a wrapping list of expression items.
 * Every value is bound to a Composer path on the inherited DataContext, so the panel keeps no
 * state of its own. Font size and brushes come from dynamic resources, so they follow theme
 * changes at runtime.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Shared;
using QuadaLio.ViewModels;
using FluentAvalonia.UI.Controls;
using SymbolIcon = FluentAvalonia.UI.Controls.SymbolIcon;
using TextBox = Avalonia.Controls.TextBox;
using CheckBox = Avalonia.Controls.CheckBox;
using ListBox = Avalonia.Controls.ListBox;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Key = Avalonia.Input.Key;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using Thickness = Avalonia.Thickness;

namespace QuadaLio.Views
{
    public partial class ChatWorkspaceView : UserControl
    {
        private ScrollViewer BuildComposerExpressionPanel()
        {
            var downloadStatus = new TextBlock();
            // Binding paths resolve against the view's DataContext, which must expose a Composer
            // object with these properties.
            downloadStatus.Bind(TextBlock.TextProperty, new Binding("Composer.ExpressionDownloadStatus"));
            downloadStatus.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            downloadStatus.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));

            var downloadProgressText = new TextBlock { FontWeight = FontWeight.SemiBold };
            // Column 1 is Auto-sized, so the progress text sits at the right edge while the status
            // text takes the remaining width.
            Grid.SetColumn(downloadProgressText, 1);
            downloadProgressText.Bind(TextBlock.TextProperty, new Binding("Composer.ExpressionDownloadProgressText"));
            downloadProgressText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            downloadProgressText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrandBlueBrush"));

            // The 0 to 1 range means the bound progress is a fraction: 0.25 fills a quarter of the
            // bar.
            var downloadProgressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 4,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // Row 1 sits under both texts and spans both columns; its fixed height of 4 matches
            // the bar's own height.
            Grid.SetRow(downloadProgressBar, 1);
            Grid.SetColumnSpan(downloadProgressBar, 2);
            downloadProgressBar.Bind(RangeBase.ValueProperty, new Binding("Composer.ExpressionDownloadProgress"));

            var downloadGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,4")
            };
            downloadGrid.Children.Add(downloadStatus);
            downloadGrid.Children.Add(downloadProgressText);
            downloadGrid.Children.Add(downloadProgressBar);

            var downloadBorder = new Border
            {
                Margin = new Thickness(4, 0, 4, 0),
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(10),
                Child = downloadGrid
            };
            // Hiding the border hides the whole box, including its margin and padding, rather than
            // leaving an empty frame.
            downloadBorder.Bind(Visual.IsVisibleProperty, new Binding("Composer.IsExpressionDownloadVisible"));
            downloadBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush"));

            // The WrapPanel flows items left to right and starts a new line when the width runs
            // out.
            var expressionList = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { HorizontalAlignment = HorizontalAlignment.Left }),
                ItemTemplate = new FuncDataTemplate<ComposerExpressionItemViewModel>((_, _) => BuildComposerExpressionItem())
            };
            expressionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Composer.Expressions"));

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(downloadBorder);
            panel.Children.Add(expressionList);

            // With Auto, the vertical scrollbar appears only when the stack is taller than the
            // space available.
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel
            };
        }
    }
}

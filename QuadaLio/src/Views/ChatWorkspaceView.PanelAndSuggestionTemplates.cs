using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Centres the rows of wrapped items. It is set at Template priority, as XAML template
        /// content would be, so a local value on the panel still overrides it.
        /// </summary>
        public static object BuildCenteredWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            return panel;
        }

        public static object BuildExpressionCellButton(IServiceProvider serviceProvider)
        {
            // The root object is null or not a ChatWorkspaceView when the template is built
            // outside that view. The cell is then still built but does nothing on click.
            var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as ChatWorkspaceView;

            var button = new Button();
            button.Classes.Add("expression-item");
            button.Width = 54d;
            button.Height = 54d;
            // Tag holds the whole item, so the click handler can tell which expression was picked.
            button.Bind(Control.TagProperty, new Binding());
            if (root != null)
            {
                button.Click += root.OnExpressionItemClicked;
            }

            var image = new RemoteImageView();
            button.Content = image;
            // Leaves 10 px of the 54 px button, 5 px a side, for the button's own chrome.
            image.Width = 44d;
            image.Height = 44d;
            image.Bind(RemoteImageView.ImageUrlProperty, new Binding("EmojiPath"));

            return button;
        }

        public static object BuildContentPresenter(IServiceProvider serviceProvider)
        {
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter"
            };
            (serviceProvider.GetService(typeof(INameScope)) as INameScope)?.Register("PART_ContentPresenter", presenter);
            // Alpha is zero, so nothing is painted. A non-null background still lets the presenter
            // take pointer input over its whole area, not only where content is drawn.
            presenter.SetValue(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            // The content, template, padding and alignments all follow the templated
            // ContentControl, so setting them on the control reaches the presenter.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            return presenter;
        }

        public static object BuildTallCacheVirtualizingPanel(IServiceProvider serviceProvider)
        {
            var panel = new VirtualizingStackPanel();
            // Keeps realized items beyond the viewport in proportion to its size. This panel keeps
            // more than BuildVirtualizingPanel, which uses 1.25.
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.7, BindingPriority.Template);
            return panel;
        }

        public static object BuildHorizontalStackPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        public static object BuildTabButton(IServiceProvider serviceProvider)
        {
            var root = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as ChatWorkspaceView;

            var button = new Button();
            button.Bind(ContentControl.ContentProperty, new Binding("Title"));
            // Tag carries the section key that OnExpressionSectionTabClicked reads to switch
            // sections.
            button.Bind(Control.TagProperty, new Binding("Key"));
            if (root != null)
            {
                button.Click += root.OnExpressionSectionTabClicked;
            }
            button.Classes.Add("sticker-pack-tab");
            // The "selected" class is added and removed as IsSelected changes, so styles can mark
            // the active tab.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.Bind(ToolTip.TipProperty, new Binding("Title"));
            return button;
        }

        public static object BuildAISuggestionGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // A fixed 2×2 grid gives room for four suggestion cards.
            grid.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
            grid.SetValue(UniformGrid.RowsProperty, 2, BindingPriority.Template);
            return grid;
        }

        public static object BuildAISuggestionCard(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("ai-suggestion-card");
            // The command lives on the data context of the enclosing UserControl, not on the
            // suggestion item.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SendAIAssistantSuggestionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // The parameter is the suggestion item itself, which is also the text shown on the
            // card.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8d
            };
            button.Content = grid;

            var text = new TextBlock();
            grid.Children.Add(text);
            text.Bind(TextBlock.TextProperty, new Binding());
            // Long suggestions stop at two lines and end in an ellipsis, so every card keeps the
            // same height.
            text.MaxLines = 2;
            text.TextWrapping = TextWrapping.Wrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11p5"));
            text.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight17"));
            // The text takes the button's Foreground, so state styles on the "ai-suggestion-card"
            // class recolour it.
            text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button)
                }
            });
            text.VerticalAlignment = VerticalAlignment.Center;

            var arrow = new Avalonia.Controls.Shapes.Path();
            grid.Children.Add(arrow);
            // The chevron sits in the Auto column, and the text takes the rest of the width.
            Grid.SetColumn(arrow, 1);
            arrow.Data = Geometry.Parse("M8 5 L14 11 L8 17");
            arrow.Width = 9d;
            arrow.Height = 12d;
            arrow.Stretch = Stretch.Uniform;
            arrow.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("MutedInkBrush"));
            arrow.StrokeThickness = 1.7;
            arrow.StrokeLineCap = PenLineCap.Round;
            arrow.StrokeJoin = PenLineJoin.Round;
            arrow.VerticalAlignment = VerticalAlignment.Center;

            return button;
        }

        public static object BuildVirtualizingPanel(IServiceProvider serviceProvider)
        {
            var panel = new VirtualizingStackPanel();
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.25, BindingPriority.Template);
            return panel;
        }
    }
}

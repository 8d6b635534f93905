/*
 * Builds the chat workspace's expression panel in code as one Grid with three children that share
 * a single cell: an empty state with a reload button, a loading state with a progress bar, and a
 * scrolling item list. Each child's visibility is bound to a flag under ExpressionPanel on the
 * inherited data context, so the view model decides which one shows. Font sizes and brushes come
 * from dynamic resources. Fixed labels go through SetLocalized, which needs the caller's service
 * provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using QuadaLio.Localization;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    private static Control BuildExpressionPanel(IServiceProvider serviceProvider)
    {
        // The Grid has no rows or columns, so all three states sit in the same cell. If more than
        // one of IsEmpty, IsLoading and HasItems is true, those children overlap.
        var root = new Grid();

        // Empty state
        var emptyState = new StackPanel();
        root.Children.Add(emptyState);
        // These bindings name no source, so they resolve against whatever DataContext the returned
        // control inherits.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("ExpressionPanel.IsEmpty"));
        emptyState.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState.VerticalAlignment = VerticalAlignment.Center;
        emptyState.Spacing = 10;

        var emptyText = new TextBlock();
        emptyState.Children.Add(emptyText);
        emptyText.Bind(TextBlock.TextProperty, new Binding("ExpressionPanel.EmptyText"));
        emptyText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize14"));
        emptyText.FontWeight = FontWeight.SemiBold;
        emptyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InkBrush"));
        emptyText.HorizontalAlignment = HorizontalAlignment.Center;

        var reloadButton = new Button();
        emptyState.Children.Add(reloadButton);
        reloadButton.Classes.Add("primary");
        SetLocalized(reloadButton, ContentControl.ContentProperty, "L0008", serviceProvider);
        // The button only forwards clicks to the view model's ReloadCommand. Its enabled state
        // follows that command.
        reloadButton.Bind(Button.CommandProperty, new Binding("ExpressionPanel.ReloadCommand"));
        reloadButton.MinHeight = 30;
        reloadButton.Padding = new Thickness(14, 0, 14, 0);
        reloadButton.HorizontalAlignment = HorizontalAlignment.Center;

        // Loading state
        var loadingState = new StackPanel();
        root.Children.Add(loadingState);
        loadingState.Bind(Visual.IsVisibleProperty, new Binding("ExpressionPanel.IsLoading"));
        loadingState.HorizontalAlignment = HorizontalAlignment.Center;
        loadingState.VerticalAlignment = VerticalAlignment.Center;
        loadingState.Width = 220;
        loadingState.Spacing = 10;

        var loadingText = new TextBlock();
        loadingState.Children.Add(loadingText);
        loadingText.Bind(TextBlock.TextProperty, new Binding("ExpressionPanel.LoadingText"));
        loadingText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize18"));
        loadingText.FontWeight = FontWeight.SemiBold;
        loadingText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrandBlueBrush"));
        loadingText.HorizontalAlignment = HorizontalAlignment.Center;

        var loadingProgress = new ProgressBar();
        loadingState.Children.Add(loadingProgress);
        loadingProgress.Minimum = 0;
        // With a range of 0 to 1, LoadingProgress is read as a fraction. For example, 0.25 fills a
        // quarter of the bar.
        loadingProgress.Maximum = 1;
        loadingProgress.Bind(RangeBase.ValueProperty, new Binding("ExpressionPanel.LoadingProgress"));
        loadingProgress.Height = 6;

        var loadingHint = new TextBlock();
        loadingState.Children.Add(loadingHint);
        SetLocalized(loadingHint, TextBlock.TextProperty, "L0161", serviceProvider);
        loadingHint.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        loadingHint.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedInkBrush"));
        loadingHint.HorizontalAlignment = HorizontalAlignment.Center;

        // Item list
        var scrollViewer = new ScrollViewer();
        root.Children.Add(scrollViewer);
        // The list is hidden unless HasItems is true, even when Items holds entries.
        scrollViewer.Bind(Visual.IsVisibleProperty, new Binding("ExpressionPanel.HasItems"));
        scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        var itemsControl = new ItemsControl();
        scrollViewer.Content = itemsControl;
        itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("ExpressionPanel.Items"));
        // The template is a factory rather than one shared panel, so each ItemsControl that
        // applies it gets a new panel. The service provider is captured for it.
        itemsControl.ItemsPanel = new FuncTemplate<Panel?>(() => BuildExpressionItemsPanel(serviceProvider));
        // Both lambda arguments are ignored, so every item gets a newly built control. The item
        // becomes that control's DataContext, and bindings inside it resolve against the item.
        itemsControl.ItemTemplate = new FuncDataTemplate<ComposerExpressionItemViewModel>(
            (_, _) => BuildExpressionItem(serviceProvider));

        return root;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // The translation extension may yield either a binding or a plain value.
        object value = new TrExtension { Key = key }.ProvideValue(serviceProvider);
        // A binding is attached so the property follows its updates. Any other value is written
        // once and never changes afterwards.
        if (value is IBinding binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}

/*
 * Supplies the panels and item controls the conversation list layout asks for. It also finds the
 * conversation under a pointer point. Row handlers are attached only when the service provider's
 * root object is a ConversationListView, so the rows reach back to the view through that object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

// The conversation and filter item builders the layout calls, and the row lookup under a point.
public partial class ConversationListView
{
    /// <summary>
    /// A virtualizing panel realizes only the rows in view, so rows are built and recycled as the
    /// list scrolls.
    /// </summary>
    private static Panel BuildConversationItemsPanel(IServiceProvider serviceProvider) => new VirtualizingStackPanel();

    private static Control BuildConversationItem(IServiceProvider serviceProvider)
    {
        var row = ConversationRowBuilder.Build();
        // Without a root ConversationListView the row is still built, but it reacts to neither
        // presses nor context requests.
        if ((serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject is ConversationListView view)
        {
            // These bubble-route handlers also catch presses and context requests raised on the
            // row's children, unless a child has already marked the event as handled.
            row.AddHandler(PointerPressedEvent, view.OnConversationItemPointerPressed, RoutingStrategies.Bubble);
            row.AddHandler(ContextRequestedEvent, view.OnConversationItemContextRequested, RoutingStrategies.Bubble);
        }

        return row;
    }

    // The chips wrap onto a second line when their badges make them wider than the list.
    private static Panel BuildConversationFilterItemsPanel(IServiceProvider serviceProvider) =>
        new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };

    private static Control BuildConversationFilterItem(IServiceProvider serviceProvider)
    {
        var button = new Button();
        button.Classes.Add("conversation-filter");
        // The chip's command comes from the DataContext of the nearest UserControl ancestor, and
        // the chip's own filter item is passed as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectConversationFilterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(BackgroundProperty, new Binding(nameof(ConversationFilterViewModel.BackgroundBrush)));
        button.Bind(BorderBrushProperty, new Binding(nameof(ConversationFilterViewModel.BorderBrush)));
        button.Bind(ForegroundProperty, new Binding(nameof(ConversationFilterViewModel.ForegroundBrush)));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding(nameof(ConversationFilterViewModel.Title)));
        var badge = new TextBlock { FontSize = 10 };
        badge.Bind(TextBlock.TextProperty, new Binding(nameof(ConversationFilterViewModel.BadgeText)));
        // The badge shows only when IsBadgeVisible is true, so a chip without a count shows just
        // its title.
        badge.Bind(Visual.IsVisibleProperty, new Binding(nameof(ConversationFilterViewModel.IsBadgeVisible)));
        content.Children.Add(title);
        content.Children.Add(badge);
        button.Content = content;
        return button;
    }

    /// <summary>The conversation whose row lies under point, in list box coordinates.</summary>
    private bool TryResolveConversationAtPointerPoint(Point point, [NotNullWhen(true)] out ConversationItemViewModel? conversation)
    {
        // Walks up from the visual hit at point. DataContext is inherited, so any element inside a
        // row yields that row's item, and the nearest one wins.
        for (var visual = ConversationListBox.InputHitTest(point) as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is StyledElement { DataContext: ConversationItemViewModel item })
            {
                conversation = item;
                return true;
            }

            // The walk stops at the list box itself, so elements outside the list are never
            // searched.
            if (ReferenceEquals(visual, ConversationListBox))
            {
                break;
            }
        }

        // Reached when the hit test finds nothing, or finds only list box areas outside any row.
        conversation = null;
        return false;
    }
}

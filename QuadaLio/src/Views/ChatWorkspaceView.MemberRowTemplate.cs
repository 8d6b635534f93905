/*
 * Builds in code the visual tree for one row of the group member list: a bottom-ruled row with an
 * avatar, a stack of name and joined text, and a rounded role badge. Text, avatar and role brushes
 * come from bindings to the row's data context, while font sizes, line heights and theme brushes
 * come from resource observables, so they update when those resources change. When the service
 * provider's root object is a ChatWorkspaceView, pointer releases on the row go to that view's
 * handler. The outer Border is returned as the row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    private partial class TemplateBuilders
    {
        public static object BuildGroupMemberRow(IServiceProvider serviceProvider)
        {
            var rowBorder = new Border();
            // The background follows the PanelBrush resource, found from wherever the row sits in
            // the tree, instead of a fixed colour.
            rowBorder.Bind(Border.BackgroundProperty, rowBorder.GetResourceObservable("PanelBrush"));
            rowBorder.BorderBrush = new ImmutableSolidColorBrush(0xFFEEF4FB);
            rowBorder.BorderThickness = new Thickness(0, 0, 0, 1);
            rowBorder.Padding = new Thickness(8, 10, 8, 10);
            // With a null provider or a different root, the row is still built but pointer
            // releases are not forwarded to any view.
            if (serviceProvider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider { RootObject: ChatWorkspaceView view })
            {
                // Direct plus Bubble routing lets releases on the avatar, text or badge reach this
                // handler. The false argument skips events already marked handled.
                rowBorder.AddHandler(
                    InputElement.PointerReleasedEvent,
                    new EventHandler<PointerReleasedEventArgs>(view.OnGroupMemberListPointerReleased),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble,
                    false);
            }

            // Column 0 is a fixed 42 px slot for the 38 px avatar, column 1 takes the remaining
            // width, and column 2 sizes to the role badge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,*,Auto"),
                ColumnSpacing = 10
            };
            rowBorder.Child = grid;

            var avatar = new AvatarView
            {
                Width = 38,
                Height = 38
            };
            avatar.Bind(AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
            avatar.Bind(AvatarView.FallbackTextProperty, new Binding("AvatarText"));
            grid.Children.Add(avatar);

            var infoPanel = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(infoPanel, 1);
            grid.Children.Add(infoPanel);

            // The name text is trimmed with an ellipsis, so a long name shrinks within column 1
            // instead of widening the row.
            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            nameText.Bind(TextBlock.FontSizeProperty, nameText.GetResourceObservable("AppFontSize14"));
            nameText.Bind(TextBlock.LineHeightProperty, nameText.GetResourceObservable("AppLineHeight19"));
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("InkBrush"));
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            infoPanel.Children.Add(nameText);

            var joinedText = new TextBlock();
            joinedText.Bind(TextBlock.TextProperty, new Binding("JoinedAtText"));
            joinedText.Bind(TextBlock.FontSizeProperty, joinedText.GetResourceObservable("AppFontSize11"));
            joinedText.Bind(TextBlock.LineHeightProperty, joinedText.GetResourceObservable("AppLineHeight16"));
            joinedText.Bind(TextBlock.ForegroundProperty, joinedText.GetResourceObservable("MutedInkBrush"));
            joinedText.TextTrimming = TextTrimming.CharacterEllipsis;
            infoPanel.Children.Add(joinedText);

            // The padding and the 12 px corner radius turn the bound RoleCapsuleBrush background
            // into a pill shape around the role text.
            var roleCapsule = new Border();
            Grid.SetColumn(roleCapsule, 2);
            roleCapsule.Padding = new Thickness(8, 3, 8, 3);
            roleCapsule.CornerRadius = new CornerRadius(12);
            roleCapsule.Bind(Border.BackgroundProperty, new Binding("RoleCapsuleBrush"));
            roleCapsule.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(roleCapsule);

            var roleText = new TextBlock();
            roleText.Bind(TextBlock.TextProperty, new Binding("RoleDisplayText"));
            roleText.Bind(TextBlock.FontSizeProperty, roleText.GetResourceObservable("AppFontSize11"));
            roleText.Bind(TextBlock.LineHeightProperty, roleText.GetResourceObservable("AppLineHeight15"));
            roleText.FontWeight = FontWeight.SemiBold;
            roleText.Bind(TextBlock.ForegroundProperty, new Binding("RoleTextBrush"));
            roleCapsule.Child = roleText;

            return rowBorder;
        }
    }
}

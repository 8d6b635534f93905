/*
 * Builds in code the visual tree for one contacts list entry: an optional letter header above a
 * bordered row holding an avatar with an online dot, a name and account line, and an online badge.
 * Text, visibility and most colours come from bindings resolved against the data context the tree
 * receives. Font sizes, line heights and the line and panel brushes use dynamic resources, so they
 * follow resource changes at run time. The header colour is instead resolved once through the
 * passed service provider. The root panel is returned for the caller to host.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using QuadaLio.Controls;

namespace QuadaLio.Views;

public partial class ContactsView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Each call creates a new, independent tree. The service provider is used only to resolve
        /// the static header brush.
        /// </summary>
        public static object BuildContactListItem(IServiceProvider serviceProvider)
        {
            var root = new StackPanel();

            var initialHeader = new TextBlock();
            root.Children.Add(initialHeader);
            initialHeader.Bind(TextBlock.TextProperty, new Binding("Initial"));
            // Binding visibility lets only items flagged by ShowInitialHeader show their letter. A
            // hidden header takes no layout space, so the row moves up.
            initialHeader.Bind(Visual.IsVisibleProperty, new Binding("ShowInitialHeader"));
            initialHeader.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
            initialHeader.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight16"));
            initialHeader.FontWeight = FontWeight.SemiBold;
            // This brush is read once at build time, so later changes to that resource do not
            // reach it. The as cast leaves Foreground null if the resource is not a brush.
            initialHeader.Foreground = new StaticResourceExtension("BrandBlueDarkBrush").ProvideValue(serviceProvider) as IBrush;
            initialHeader.Margin = new Thickness(8, 10, 0, 4);

            var row = new Border();
            root.Children.Add(row);
            row.Classes.Add("contact-row");
            row.Padding = new Thickness(8, 9, 8, 9);
            row.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush"));
            row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
            // A bottom-only border draws one separator line under each row.
            row.BorderThickness = new Thickness(0, 0, 0, 1);

            var rowGrid = new Grid();
            row.Child = rowGrid;
            // The columns are a fixed 38 px avatar slot, a star column that takes the remaining
            // width for text, and an Auto column sized to the badge. MinHeight keeps the row at
            // least as tall as the avatar.
            rowGrid.ColumnDefinitions = new ColumnDefinitions("38,*,Auto");
            rowGrid.MinHeight = 38;

            var avatarHost = new Grid();
            rowGrid.Children.Add(avatarHost);
            Grid.SetColumn(avatarHost, 0);
            avatarHost.Width = 38;
            avatarHost.Height = 38;

            var avatar = new AvatarView();
            avatarHost.Children.Add(avatar);
            // The 34 px avatar sits top-left in the 38 px host, leaving 4 px at the right and
            // bottom for the ring to overlap the corner.
            avatar.Width = 34;
            avatar.Height = 34;
            avatar.Bind(AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
            avatar.Bind(AvatarView.FallbackTextProperty, new Binding("AvatarText"));
            avatar.HorizontalAlignment = HorizontalAlignment.Left;
            avatar.VerticalAlignment = VerticalAlignment.Top;

            // Added after the avatar, so it draws on top of it. Its 7 px radius is half of 14,
            // making a circle. The panel-coloured fill forms a 2.5 px border around the 9 px dot:
            // (14 - 9) / 2.
            var onlineRing = new Border();
            avatarHost.Children.Add(onlineRing);
            onlineRing.Width = 14;
            onlineRing.Height = 14;
            onlineRing.CornerRadius = new CornerRadius(7);
            onlineRing.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBrush"));
            onlineRing.HorizontalAlignment = HorizontalAlignment.Right;
            onlineRing.VerticalAlignment = VerticalAlignment.Bottom;
            onlineRing.Margin = new Thickness(0, 0, 1, 1);

            var onlineDot = new Border();
            onlineRing.Child = onlineDot;
            onlineDot.Width = 9;
            onlineDot.Height = 9;
            onlineDot.CornerRadius = new CornerRadius(5);
            onlineDot.Bind(Border.BackgroundProperty, new Binding("OnlineBrush"));
            onlineDot.HorizontalAlignment = HorizontalAlignment.Center;
            onlineDot.VerticalAlignment = VerticalAlignment.Center;

            var textGrid = new Grid();
            rowGrid.Children.Add(textGrid);
            Grid.SetColumn(textGrid, 1);
            // Fixed row heights of 19 and 16 stack the name above the account line.
            textGrid.RowDefinitions = new RowDefinitions("19,16");
            textGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            textGrid.Margin = new Thickness(8, 0, 0, 0);
            textGrid.VerticalAlignment = VerticalAlignment.Center;

            var nameText = new TextBlock();
            textGrid.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
            nameText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight19"));
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.Bind(TextBlock.ForegroundProperty, new Binding("TitleBrush"));
            // Trimming keeps a long name inside the star column, so the badge in the Auto column
            // keeps its full width.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;

            var accountText = new TextBlock();
            textGrid.Children.Add(accountText);
            Grid.SetRow(accountText, 1);
            Grid.SetColumnSpan(accountText, 2);
            accountText.Bind(TextBlock.TextProperty, new Binding("AccountText"));
            accountText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10p5"));
            accountText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight16"));
            accountText.Bind(TextBlock.ForegroundProperty, new Binding("MetaBrush"));
            accountText.TextTrimming = TextTrimming.CharacterEllipsis;

            // The badge's fill, text and text colour are all bound, so the item decides how online
            // status looks.
            var onlineCapsule = new Border();
            rowGrid.Children.Add(onlineCapsule);
            Grid.SetColumn(onlineCapsule, 2);
            onlineCapsule.Bind(Border.BackgroundProperty, new Binding("OnlineCapsuleBrush"));
            onlineCapsule.CornerRadius = new CornerRadius(9);
            onlineCapsule.Padding = new Thickness(7, 2, 7, 2);
            onlineCapsule.Margin = new Thickness(8, 0, 0, 0);
            onlineCapsule.HorizontalAlignment = HorizontalAlignment.Right;
            onlineCapsule.VerticalAlignment = VerticalAlignment.Center;

            var onlineText = new TextBlock();
            onlineCapsule.Child = onlineText;
            onlineText.Bind(TextBlock.TextProperty, new Binding("OnlineText"));
            onlineText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10"));
            onlineText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight14"));
            onlineText.FontWeight = FontWeight.SemiBold;
            onlineText.Bind(TextBlock.ForegroundProperty, new Binding("OnlineTextBrush"));

            return root;
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuadaLio.Views {
    
    
    /// <summary>
    /// ContactsView
    /// </summary>
    public partial class ContactsView : UserControl {

        // Height of the drawer action buttons.
        private const double DrawerAnimationOffset = 30d;
        
        private partial class TemplateBuilders
        {
            /// <summary>
            /// One friend-application card: avatar, name and request details in the middle, and
            /// time, status and actions on the right.
            /// </summary>
            public static object BuildFriendApplicationCard(global::System.IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBrush"));
                border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
                border.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
                border.CornerRadius = new CornerRadius(18d, 18d, 18d, 18d);
                border.Padding = new Thickness(14d, 14d, 14d, 14d);

                var grid = new Grid();
                border.Child = grid;
                // Columns are a fixed 42 px avatar, the remaining width for the details, and an
                // auto-sized side column.
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(42d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
                };
                grid.RowDefinitions = new RowDefinitions {
                    new RowDefinition(new GridLength(0d, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(0d, GridUnitType.Auto))
                };

                var avatar = new global::QuadaLio.Controls.AvatarView();
                grid.Children.Add(avatar);
                avatar.Width = 42d;
                avatar.Height = 42d;
                avatar.Bind(global::QuadaLio.Controls.AvatarView.ImageUrlProperty, new Binding("AvatarUrl"));
                avatar.Bind(global::QuadaLio.Controls.AvatarView.FallbackTextProperty, new Binding("AvatarText"));

                var infoPanel = new StackPanel();
                grid.Children.Add(infoPanel);
                Grid.SetColumn(infoPanel, 1);
                // The margin keeps 10 px from the avatar and 12 px from the side column.
                infoPanel.Margin = new Thickness(10d, 0d, 12d, 0d);
                infoPanel.Spacing = 3d;

                var headerPanel = new StackPanel();
                infoPanel.Children.Add(headerPanel);
                headerPanel.Orientation = Orientation.Horizontal;
                headerPanel.Spacing = 8d;

                var nameText = new TextBlock();
                headerPanel.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize14"));
                nameText.FontWeight = FontWeight.SemiBold;
                // StaticResource is resolved once here, when the card is built. Unlike the
                // DynamicResource bindings, this brush does not follow a later change of that
                // resource.
                nameText.SetValue(TextBlock.ForegroundProperty, new StaticResourceExtension("InkBrush").ProvideValue(serviceProvider));

                var directionText = new TextBlock();
                headerPanel.Children.Add(directionText);
                directionText.Bind(TextBlock.TextProperty, new Binding("DirectionText"));
                directionText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
                directionText.SetValue(TextBlock.ForegroundProperty, new StaticResourceExtension("MutedInkBrush").ProvideValue(serviceProvider));
                directionText.VerticalAlignment = VerticalAlignment.Center;

                var accountText = new TextBlock();
                infoPanel.Children.Add(accountText);
                accountText.Bind(TextBlock.TextProperty, new Binding("AccountText"));
                accountText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
                accountText.SetValue(TextBlock.ForegroundProperty, new StaticResourceExtension("MutedInkBrush").ProvideValue(serviceProvider));

                var messageText = new TextBlock();
                infoPanel.Children.Add(messageText);
                messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
                messageText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
                messageText.SetValue(TextBlock.ForegroundProperty, new StaticResourceExtension("InkBrush").ProvideValue(serviceProvider));
                // Only the message wraps. The header and account lines stay on one line each.
                messageText.TextWrapping = TextWrapping.Wrap;

                var sidePanel = new StackPanel();
                grid.Children.Add(sidePanel);
                Grid.SetColumn(sidePanel, 2);
                sidePanel.Spacing = 8d;
                sidePanel.HorizontalAlignment = HorizontalAlignment.Right;

                var createdAtText = new TextBlock();
                sidePanel.Children.Add(createdAtText);
                createdAtText.Bind(TextBlock.TextProperty, new Binding("CreatedAtText"));
                createdAtText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10p5"));
                createdAtText.SetValue(TextBlock.ForegroundProperty, new StaticResourceExtension("MutedInkBrush").ProvideValue(serviceProvider));
                createdAtText.HorizontalAlignment = HorizontalAlignment.Right;

                var statusText = new TextBlock();
                sidePanel.Children.Add(statusText);
                statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
                statusText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
                // The status colour comes from the item, not from a resource.
                statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
                statusText.HorizontalAlignment = HorizontalAlignment.Right;

                var actionsPanel = new StackPanel();
                sidePanel.Children.Add(actionsPanel);
                actionsPanel.Orientation = Orientation.Horizontal;
                actionsPanel.Spacing = 6d;
                // Hides both actions together. Each button is also enabled separately through
                // CanHandle.
                actionsPanel.Bind(Visual.IsVisibleProperty, new Binding("CanShowHandleActions"));

                var rejectButton = new Button();
                actionsPanel.Children.Add(rejectButton);
                rejectButton.Bind(ContentControl.ContentProperty, new Binding("RejectActionText"));
                rejectButton.Classes.Add("ghost");
                rejectButton.Bind(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
                // The button is also disabled when the bound command cannot execute.
                rejectButton.Bind(InputElement.IsEnabledProperty, new Binding("CanHandle"));
                // The command is found on the data context of the enclosing UserControl. The
                // card's own data context is the application item.
                rejectButton.Bind(Button.CommandProperty, new Binding("DataContext.RejectFriendApplicationCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                        AncestorType = typeof(UserControl),
                    },
                });
                // The parameter is the application item, so the command knows which request to
                // reject.
                rejectButton.Bind(Button.CommandParameterProperty, new Binding());

                var approveButton = new Button();
                actionsPanel.Children.Add(approveButton);
                approveButton.Bind(ContentControl.ContentProperty, new Binding("ApproveActionText"));
                approveButton.Classes.Add("primary");
                approveButton.Bind(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
                // Sets the minimum height of the approve button. The reject button has none set
                // here.
                approveButton.MinHeight = DrawerAnimationOffset;
                approveButton.Padding = new Thickness(12d, 0d, 12d, 0d);
                approveButton.Bind(InputElement.IsEnabledProperty, new Binding("CanHandle"));
                approveButton.Bind(Button.CommandProperty, new Binding("DataContext.ApproveFriendApplicationCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                        AncestorType = typeof(UserControl),
                    },
                });
                // The parameter is the application item, as on the reject button.
                approveButton.Bind(Button.CommandParameterProperty, new Binding());

                return border;
            }
        }
    }
}

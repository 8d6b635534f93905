/*
 * Builds in code the visual tree for a personal-card chat message: a clickable button wrapping a
 * fixed-width rounded surface with an avatar-and-name header, a one-pixel divider and a smaller
 * detail line. The content, alignment and cursor come from bindings against the control's data
 * context, so one tree shape serves every card item. Font sizes and line heights are read from app
 * resources rather than fixed, and clicks are routed to OnPersonalCardClicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace QuadaLio.Views
{
    public partial class ChatMessageTemplates : ResourceDictionary
    {
        /// <summary>
        /// Every Binding path here resolves against the data context the returned button receives,
        /// so items shown with it need BubbleAlignment, CardCursor and the Card properties.
        /// </summary>
        private Control BuildPersonalCardMessageTemplate()
        {
            Button cardTemplateRootButton = new Button();
            cardTemplateRootButton.Classes.Add("card-message-button");
            // Alignment and cursor are bound rather than fixed, so each message item can set them
            // individually.
            cardTemplateRootButton.Bind(Layoutable.HorizontalAlignmentProperty,
                new Binding("BubbleAlignment")
            );
            cardTemplateRootButton.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
            cardTemplateRootButton.Bind(InputElement.CursorProperty,
                new Binding("CardCursor")
            );
            // Clicking anywhere on the card, avatar and text included, raises this button's Click
            // and reaches the handler.
            cardTemplateRootButton.AddHandler(Button.ClickEvent, OnPersonalCardClicked);

            Border cardMessageSurface = new Border();
            cardTemplateRootButton.Content = cardMessageSurface;
            cardMessageSurface.Classes.Add("message-context-surface");
            cardMessageSurface.Classes.Add("card-message-card");
            cardMessageSurface.Width = 260;
            cardMessageSurface.Padding = new global::Avalonia.Thickness(12, 12, 12, 9);
            cardMessageSurface.CornerRadius = new global::Avalonia.CornerRadius(16, 16, 16, 16);
            StackPanel cardMessageStack = new StackPanel();
            cardMessageSurface.Child = cardMessageStack;
            cardMessageStack.Spacing = 10;
            Grid cardMessageHeader = new Grid();
            cardMessageStack.Children.Add(cardMessageHeader);
            // Width worked out: the surface is 260 wide with 12 padding per side, leaving 236;
            // minus the 44-pixel avatar column and 11 spacing gives 181 for the name column.
            cardMessageHeader.ColumnDefinitions = new ColumnDefinitions {
                new ColumnDefinition(new GridLength(44, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };
            cardMessageHeader.ColumnSpacing = 11;
            global::QuadaLio.Controls.AvatarView cardMessageAvatar = new global::QuadaLio.Controls.AvatarView();
            cardMessageHeader.Children.Add(cardMessageAvatar);
            cardMessageAvatar.Width = 44;
            cardMessageAvatar.Height = 44;
            cardMessageAvatar.Bind(global::QuadaLio.Controls.AvatarView.ImageUrlProperty,
                new Binding("CardAvatarUrl")
            );
            cardMessageAvatar.Bind(global::QuadaLio.Controls.AvatarView.FallbackTextProperty,
                new Binding("CardAvatarText")
            );
            TextBlock txtCardMessageName = new TextBlock();
            cardMessageHeader.Children.Add(txtCardMessageName);
            // The avatar stays in the default column 0, and the name goes in column 1, where long
            // titles are trimmed with an ellipsis.
            Grid.SetColumn(txtCardMessageName, 1);
            txtCardMessageName.Bind(TextBlock.TextProperty,
                new Binding("CardTitle")
            );
            // GetResourceObservable keeps the size in step if the AppFontSize14 resource changes
            // after the template is built.
            txtCardMessageName.Bind(TextBlock.FontSizeProperty,
                txtCardMessageName.GetResourceObservable("AppFontSize14")
            );
            txtCardMessageName.Bind(TextBlock.LineHeightProperty,
                txtCardMessageName.GetResourceObservable("AppLineHeight20")
            );
            txtCardMessageName.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
            txtCardMessageName.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            txtCardMessageName.Foreground = global::Avalonia.Media.Brush.Parse("#FF102033");
            txtCardMessageName.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            // A one-pixel Border filled with a colour serves as the divider between the header and
            // the detail line.
            Border cardMessageSeparator = new Border();
            cardMessageStack.Children.Add(cardMessageSeparator);
            cardMessageSeparator.Height = 1;
            cardMessageSeparator.Background = global::Avalonia.Media.Brush.Parse("#FFD7E8FA");
            // The secondary line shows CardKindText in the smaller 11-size resource font.
            TextBlock txtCardMessageDetail = new TextBlock();
            cardMessageStack.Children.Add(txtCardMessageDetail);
            txtCardMessageDetail.Bind(TextBlock.TextProperty,
                new Binding("CardKindText")
            );
            txtCardMessageDetail.Bind(TextBlock.FontSizeProperty,
                txtCardMessageDetail.GetResourceObservable("AppFontSize11")
            );
            txtCardMessageDetail.Bind(TextBlock.LineHeightProperty,
                txtCardMessageDetail.GetResourceObservable("AppLineHeight15")
            );
            txtCardMessageDetail.Foreground = global::Avalonia.Media.Brush.Parse("#FF5B718E");

            // Only the root button is returned, and all other controls are reachable through its
            // Content.
            return cardTemplateRootButton;
        }
    }
}

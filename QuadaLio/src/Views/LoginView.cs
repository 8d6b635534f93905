/*
 * Builds, entirely in code, the visual tree for one remembered-account row on the login view.
 * Every dynamic value comes from bindings to the row's inherited DataContext: IsSelected,
 * SelectCommand, Account, PasswordHint and DeleteCommand. The row is split into a wide select
 * button and a separate delete button. Theme brushes come from resource lookups that update if the
 * resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace QuadaLio.Views;

public partial class LoginView
{
    private static Control BuildRememberedAccountItem()
    {
        // The star column gives the select button all leftover width, while the Auto column fits
        // the delete button, so a long account name cannot push the delete button out of view.
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var selectButton = new Button();
        selectButton.Classes.Add("remember-account-select");
        // Toggles the "selected" style class as IsSelected changes, so styles targeting that class
        // can mark the chosen account.
        selectButton.BindClass("selected", new Binding("IsSelected"), null);
        selectButton.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        root.Children.Add(selectButton);

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10
        };
        // The avatar and texts sit inside the select button, so a click anywhere on them runs
        // SelectCommand.
        selectButton.Content = content;

        var avatar = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = new ImmutableSolidColorBrush(0xFFDCEEFF),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(avatar);

        var avatarIcon = new Path
        {
            Data = Geometry.Parse(
                "M12 12 C14.2 12 16 10.2 16 8 C16 5.8 14.2 4 12 4 C9.8 4 8 5.8 8 8 C8 10.2 9.8 12 12 12 Z M5.5 20 C5.5 16.7 8.4 14 12 14 C15.6 14 18.5 16.7 18.5 20"),
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The stroke follows the BrandBlueBrush resource once the control is in a tree and changes
        // with it, instead of being fixed when the row is built.
        avatarIcon.Bind(Shape.StrokeProperty, avatarIcon.GetResourceObservable("BrandBlueBrush"));
        avatar.Child = avatarIcon;

        var texts = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(texts, 1);
        content.Children.Add(texts);

        var accountText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        accountText.Bind(TextBlock.TextProperty, new Binding("Account"));
        accountText.Bind(TextBlock.ForegroundProperty, accountText.GetResourceObservable("InkBrush"));
        texts.Children.Add(accountText);

        var hintText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF9AAEC5)
        };
        hintText.Bind(TextBlock.TextProperty, new Binding("PasswordHint"));
        texts.Children.Add(hintText);

        var deleteButton = new Button();
        // The delete button is a sibling of the select button rather than nested inside it, so a
        // click on it runs only DeleteCommand.
        Grid.SetColumn(deleteButton, 1);
        deleteButton.Classes.Add("remember-account-delete");
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        ToolTip.SetTip(deleteButton, "删除这个账号");
        root.Children.Add(deleteButton);

        var deleteIcon = new Path
        {
            Data = Geometry.Parse("M7 7 L17 17 M17 7 L7 17"),
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round
        };
        // The cross's stroke tracks the enclosing Button's Foreground, so styles that recolor the
        // button's foreground also recolor the icon.
        deleteIcon.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button)
            }
        });
        deleteButton.Content = deleteIcon;

        return root;
    }
}

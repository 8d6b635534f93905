/*
 * Keeps a search text box focused while the pointer moves or scrolls over the view, and builds the
 * row layout for one device entry in code. Both pointer handlers call one helper, which finds the
 * box by name once and caches it in a field. The row builder returns a fresh control tree for each
 * call. Its text and icon bindings resolve against whatever data context the row receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace QuadaLio.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Stays null until the lookup finds the box.
    /// </summary>
    private TextBox? _protocolSearchBox;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Runs on every pointer move over the view, so the search box regains focus whenever no
        // control in the view holds focus.
        FocusProtocolSearchBoxForTextInput();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Scrolling refocuses the box the same way pointer movement does.
        base.OnPointerWheelChanged(e);
        FocusProtocolSearchBoxForTextInput();
    }

    private void FocusProtocolSearchBoxForTextInput()
    {
        // The ??= skips the name lookup once the box is cached; a null result is retried on the
        // next pointer event.
        _protocolSearchBox ??= this.FindControl<TextBox>("ProtocolSearchBox");

        // Skips a hidden box, since focusing it would send input nowhere visible, and skips when
        // focus is already in the view (the box or another control), so it isn't taken away.
        if (_protocolSearchBox is null ||
            !_protocolSearchBox.IsEffectivelyVisible ||
            IsKeyboardFocusWithin)
        {
            return;
        }

        _protocolSearchBox.Focus();
    }

    /// <summary>
    /// Lays out a bordered row: icon, name with badge over a subtitle, two text columns, and a
    /// selectable id. Bindings such as "DeviceName" name no source, so they read from the row's
    /// data context, which this method does not set.
    /// </summary>
    private Control BuildDeviceRow()
    {
        var row = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Dynamic resource bindings track resource changes after the row is built, unlike the
        // brushes read once with FindResource below.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LineBrush"));
        row.Bind(Border.BackgroundProperty, new DynamicResourceExtension("PanelBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,*,112,112,150"),
            ColumnSpacing = 12
        };
        row.Child = grid;

        // The 34-pixel holder sits inside the 42-pixel first column.
        var iconHolder = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(13),
            VerticalAlignment = VerticalAlignment.Center
        };
        iconHolder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush"));

        // Stroke is looked up once here, so it does not follow later changes to that resource. The
        // transparent fill keeps the shape drawn as an outline.
        var icon = new Path
        {
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            Stroke = this.FindResource("BrandBlueBrush") as IBrush,
            StrokeThickness = 1.65,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // With Uniform stretch, whatever geometry "IconData" supplies is scaled to fit the
        // 18-by-18 box without distortion.
        icon.Bind(Path.DataProperty, new Binding("IconData"));
        iconHolder.Child = icon;
        grid.Children.Add(iconHolder);

        var details = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        details.Children.Add(header);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("InkBrush") as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
        nameText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize13"));
        header.Children.Add(nameText);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The badge's colours and text come from the data context, not from theme resources.
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));

        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("CurrentText"));
        badgeText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize10"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));
        badge.Child = badgeText;
        header.Children.Add(badge);

        var subtitleText = new TextBlock
        {
            Foreground = this.FindResource("MutedInkBrush") as IBrush,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitleText.Bind(TextBlock.TextProperty, new Binding("DeviceSubtitle"));
        subtitleText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize11"));
        subtitleText.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension("AppLineHeight15"));
        details.Children.Add(subtitleText);

        var lastActiveText = new TextBlock
        {
            Foreground = this.FindResource("InkBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The next three controls sit directly in the grid's fixed-width columns 2 to 4, so long
        // text is trimmed with an ellipsis rather than widening the row.
        Grid.SetColumn(lastActiveText, 2);
        lastActiveText.Bind(TextBlock.TextProperty, new Binding("LastActiveText"));
        lastActiveText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
        grid.Children.Add(lastActiveText);

        var lastLoginText = new TextBlock
        {
            Foreground = this.FindResource("InkBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(lastLoginText, 3);
        lastLoginText.Bind(TextBlock.TextProperty, new Binding("LastLoginText"));
        lastLoginText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
        grid.Children.Add(lastLoginText);

        // A SelectableTextBlock lets the user select the id text. It is bound through
        // TextBlock.TextProperty because it derives from TextBlock.
        var deviceIdText = new SelectableTextBlock
        {
            Foreground = this.FindResource("MutedInkBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(deviceIdText, 4);
        deviceIdText.Bind(TextBlock.TextProperty, new Binding("DeviceId"));
        deviceIdText.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("AppFontSize12"));
        grid.Children.Add(deviceIdText);

        // Only the outer border is returned; the grid and its children are reached through
        // row.Child.
        return row;
    }
}

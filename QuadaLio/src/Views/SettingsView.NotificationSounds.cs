/*
 * Builds in code the item template and items panel for a notification-sound list inside the
 * settings view. Each item's colours, title and check state bind to properties of that item's own
 * DataContext. Its two buttons bind their commands to the DataContext of the nearest UserControl
 * ancestor and pass the item itself as the parameter. The service provider given to the template
 * factory reaches every built item, where it resolves the localized preview label.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FluentAvalonia.UI.Controls;
using QuadaLio.Localization;
using QuadaLio.ViewModels;

namespace QuadaLio.Views
{
    public partial class SettingsView : UserControl
    {
        private static IDataTemplate CreateNotificationSoundItemTemplate(IServiceProvider serviceProvider)
        {
            // The item argument is ignored: the built control picks up its item through the
            // inherited DataContext, so one builder serves every entry.
            return new FuncDataTemplate<object>((item, nameScope) => BuildNotificationSoundItem(serviceProvider));
        }

        private static FuncTemplate<Panel?> CreateNotificationSoundItemsPanel()
        {
            // A virtualizing panel means BuildNotificationSoundItem runs only for items the panel
            // realizes, not for the whole list up front.
            return new FuncTemplate<Panel?>(() => new VirtualizingStackPanel { CacheLength = 1.1 });
        }

        private static Binding CreateViewCommandBinding(string path)
        {
            // FindAncestor walks up from the item to the nearest UserControl, so a path starting
            // with "DataContext." reaches that control's view model instead of the item.
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static Control BuildNotificationSoundItem(IServiceProvider serviceProvider)
        {
            var root = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(10)
            };
            // Background and border come from the item, so selected and unselected looks are
            // decided by item properties, not by styles here.
            root.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush"));
            root.Bind(Border.BorderBrushProperty, new Binding("BorderBrush"));

            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10
            };
            root.Child = layout;

            // A brush with alpha zero keeps the button invisible but still hit-testable, and
            // stretching makes the whole first column clickable.
            var selectButton = new Button
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            selectButton.Bind(Button.CommandProperty, CreateViewCommandBinding("DataContext.SelectNotificationSoundCommand"));
            // An empty Binding resolves to the current DataContext, so the command receives the
            // clicked item.
            selectButton.Bind(Button.CommandParameterProperty, new Binding());
            layout.Children.Add(selectButton);

            // The fixed 24-wide column fits the 20-pixel circle with some room; the star column
            // gives the title the rest.
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("24,*"),
                ColumnSpacing = 9
            };
            selectButton.Content = content;

            var checkCircle = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                BorderBrush = new ImmutableSolidColorBrush(0xFFB7C8DD),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            checkCircle.Bind(Border.BackgroundProperty, new Binding("CheckBrush"));
            content.Children.Add(checkCircle);

            var checkMark = new Path
            {
                Data = Geometry.Parse("M5 10 L8.4 13.3 L15.2 6.8"),
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                Stroke = new ImmutableSolidColorBrush(0xFFFFFFFF),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only the mark toggles per item; the outlined circle stays visible either way.
            checkMark.Bind(Visual.IsVisibleProperty, new Binding("IsCheckVisible"));
            checkCircle.Child = checkMark;

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Resource observables keep font size and line height in step if the app resources
            // change later.
            title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("AppFontSize13"));
            title.Bind(TextBlock.LineHeightProperty, title.GetResourceObservable("AppLineHeight18"));
            title.Bind(TextBlock.ForegroundProperty, new Binding("TitleBrush"));
            content.Children.Add(title);

            var previewButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 of the outer "*,Auto" grid puts preview beside the select button, not
            // inside it, so clicks on it do not select.
            Grid.SetColumn(previewButton, 1);
            previewButton.Classes.Add("sound-action");
            var previewLabel = new TrExtension { Key = "L0235" }.ProvideValue(serviceProvider);
            // A binding result is bound so the label can update; any other value is set once as
            // plain content.
            if (previewLabel is IBinding previewLabelBinding)
                previewButton.Bind(ContentControl.ContentProperty, previewLabelBinding);
            else
                previewButton.Content = previewLabel;
            previewButton.Bind(Button.CommandProperty, CreateViewCommandBinding("DataContext.PreviewNotificationSoundCommand"));
            // Preview gets the same item parameter as select, so both commands act on the same
            // entry.
            previewButton.Bind(Button.CommandParameterProperty, new Binding());
            layout.Children.Add(previewButton);

            // The outer Border is the control the data template produces for each item.
            return root;
        }
    }
}

/*
 * Builds the preview window's whole interface in code. A three-row grid holds a header, a stage
 * and a bottom toolbar host. The stage stacks the loading text, the image scroll viewer and the
 * video host. A context menu host and the QR result overlay span all three rows. Named elements go
 * into one NameScope, which is attached to the window and completed only after the last
 * registration. Toolbar icons take their colour from the enclosing button's foreground.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using QuadaLio.Behaviors;
using QuadaLio.Controls;
using QuadaLio.Localization;

namespace QuadaLio.Windows;

public partial class MediaPreviewWindow : Window
{
/// <summary>
/// 构建预览窗口的界面：顶部标题栏、中部媒体显示区、底部图片与视频工具栏以及二维码结果对话框。
/// </summary>
private void InitializeComponent()
{
var nameScope = new NameScope();

Width = 1080d;
Height = 760d;
MinWidth = 720d;
MinHeight = 520d;
Background = Solid(0xFF07111F);
CanResize = true;
SetTranslated(this, TitleProperty, "L0084");
WindowStartupLocation = WindowStartupLocation.CenterOwner;

Styles.Add(new Style(x => x.OfType<Button>().Class("preview-toolbar-button"))
{
Setters =
{
new Setter(TemplatedControl.BackgroundProperty, Solid(0x18FFFFFF)),
new Setter(TemplatedControl.BorderBrushProperty, Solid(0x35FFFFFF)),
new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(11d)),
new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFDCEBFF)),
new Setter(FocusAdornerProperty, null),
new Setter(RenderTransformOriginProperty, RelativePoint.Center),
new Setter(RenderTransformProperty, TransformOperations.Parse("scale(1)"))
}
});
Styles.Add(new Style(x => Selectors.Or(
x.OfType<Button>().Class("preview-toolbar-button").Class(":pointerover"),
x.OfType<Button>().Class("preview-toolbar-button").Class(":focus-visible")))
{
Setters =
{
new Setter(TemplatedControl.BackgroundProperty, Solid(0x2AFFFFFF)),
new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF65B7FF)),
new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFFFFFFF))
}
});
Styles.Add(new Style(x => x.OfType<Button>().Class("preview-toolbar-button").Class(":pressed"))
{
Setters =
{
new Setter(TemplatedControl.BackgroundProperty, Solid(0xFF338DFF)),
new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF7BC4FF)),
new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFFFFFFF)),
new Setter(RenderTransformProperty, TransformOperations.Parse("scale(0.96)"))
}
});
Styles.Add(new Style(x => x.OfType<Button>().Class("preview-toolbar-button").Class(":disabled"))
{
Setters =
{
new Setter(OpacityProperty, 0.45)
}
});
Styles.Add(new Style(x => x.OfType<ComboBox>().Class("preview-rate"))
{
Setters =
{
new Setter(TemplatedControl.BackgroundProperty, Solid(0x18FFFFFF)),
new Setter(TemplatedControl.BorderBrushProperty, Solid(0x35FFFFFF)),
new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d)),
new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10d)),
new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFDCEBFF))
}
});
Styles.Add(new Style(x => Selectors.Or(
x.OfType<ComboBox>().Class("preview-rate").Class(":pointerover"),
x.OfType<ComboBox>().Class("preview-rate").Class(":focus-visible")))
{
Setters =
{
new Setter(TemplatedControl.BackgroundProperty, Solid(0x2AFFFFFF)),
new Setter(TemplatedControl.BorderBrushProperty, Solid(0xFF65B7FF)),
new Setter(TemplatedControl.ForegroundProperty, Solid(0xFFFFFFFF))
}
});

var previewRoot = Register(nameScope, "PreviewRoot", new Grid
{
RowDefinitions = new RowDefinitions("52,*,Auto"),
Background = Solid(0xFF07111F)
});
PageMotion.SetIsEnabled(previewRoot, true);
Content = previewRoot;

// 顶部标题栏
var headerGrid = new Grid
{
ColumnDefinitions = new ColumnDefinitions("*,Auto"),
VerticalAlignment = VerticalAlignment.Center
};
previewRoot.Children.Add(new Border
{
Background = Solid(0xFF0B1728),
BorderBrush = Solid(0xFF1B2A44),
BorderThickness = new Thickness(0d, 0d, 0d, 1d),
Padding = new Thickness(18d, 0d, 18d, 0d),
Child = headerGrid
});

var titlePanel = new StackPanel { Spacing = 1d };
headerGrid.Children.Add(titlePanel);

var titleTextBlock = Register(nameScope, "TitleTextBlock", new TextBlock { FontWeight = FontWeight.SemiBold });
SetTranslated(titleTextBlock, TextBlock.TextProperty, "L0084");
titleTextBlock[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize14");
titleTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SoftPanelBrush");
titlePanel.Children.Add(titleTextBlock);

var subtitleTextBlock = Register(nameScope, "SubtitleTextBlock", new TextBlock());
SetTranslated(subtitleTextBlock, TextBlock.TextProperty, "L0061");
subtitleTextBlock[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize11");
subtitleTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush");
titlePanel.Children.Add(subtitleTextBlock);

var closeButton = new Button
{
Width = 64d,
Height = 30d,
Padding = new Thickness(0d)
};
Grid.SetColumn(closeButton, 1);
// Drawn as the toolbar buttons are: the default dark label was lost on the dark header.
closeButton.Classes.Add("preview-toolbar-button");
SetTranslated(closeButton, ContentControl.ContentProperty, "L0035");
closeButton.Click += OnCloseClicked;
headerGrid.Children.Add(closeButton);

// 中部媒体显示区
var stageGrid = new Grid { ClipToBounds = true };
Grid.SetRow(stageGrid, 1);
previewRoot.Children.Add(stageGrid);

var loadingTextBlock = Register(nameScope, "LoadingTextBlock", new TextBlock
{
HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Center
});
SetTranslated(loadingTextBlock, TextBlock.TextProperty, "L0163");
loadingTextBlock[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize13");
loadingTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush");
stageGrid.Children.Add(Register(nameScope, "LoadingHost", new Border
{
Background = Solid(0xFF07111F),
Child = loadingTextBlock
}));

var imageCanvas = Register(nameScope, "ImageCanvas", new Grid
{
Background = Solid(0xFF07111F),
MinWidth = 720d,
MinHeight = 420d
});
imageCanvas.Children.Add(Register(nameScope, "PreviewImage", new Image
{
Stretch = Stretch.Fill,
HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Center
}));
var imageScrollViewer = Register(nameScope, "ImageScrollViewer", new ScrollViewer
{
IsVisible = false,
HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
Content = imageCanvas
});
imageScrollViewer.PointerWheelChanged += OnImagePointerWheelChanged;
imageScrollViewer.PointerPressed += OnImagePointerPressed;
imageScrollViewer.PointerMoved += OnImagePointerMoved;
imageScrollViewer.PointerReleased += OnImagePointerReleased;
imageScrollViewer.DoubleTapped += OnImageDoubleTapped;
stageGrid.Children.Add(imageScrollViewer);

var videoHost = Register(nameScope, "VideoHost", new Grid
{
IsVisible = false,
Background = Solid(0xFF000000),
ClipToBounds = true
});
videoHost.Children.Add(Register(nameScope, "VideoSurfaceHost", new Grid
{
HorizontalAlignment = HorizontalAlignment.Stretch,
VerticalAlignment = VerticalAlignment.Stretch
}));
stageGrid.Children.Add(videoHost);

// 底部工具栏
var toolbarGrid = new Grid();
var bottomToolbarHost = Register(nameScope, "BottomToolbarHost", new Border
{
Background = Solid(0xFF0B1728),
BorderBrush = Solid(0xFF1B2A44),
BorderThickness = new Thickness(0d, 1d, 0d, 0d),
Padding = new Thickness(18d, 12d, 18d, 12d),
Child = toolbarGrid
});
Grid.SetRow(bottomToolbarHost, 2);
previewRoot.Children.Add(bottomToolbarHost);

var imageToolbar = Register(nameScope, "ImageToolbar", new StackPanel
{
Orientation = Orientation.Horizontal,
Spacing = 12d,
HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Center,
IsVisible = false
});
toolbarGrid.Children.Add(imageToolbar);

var zoomOutBar = new Border
{
Width = 14d,
Height = 2d,
CornerRadius = new CornerRadius(1d),
HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Center
};
zoomOutBar[!Border.BackgroundProperty] = ButtonForeground();
var zoomOutIcon = new Grid { Width = 18d, Height = 18d };
zoomOutIcon.Children.Add(zoomOutBar);
imageToolbar.Children.Add(CreateToolbarButton(38d, 34d, "L0213", OnImageZoomOutClicked, zoomOutIcon));

var imageZoomTextBlock = Register(nameScope, "ImageZoomTextBlock", new TextBlock
{
Text = "100%",
Width = 58d,
FontWeight = FontWeight.SemiBold,
TextAlignment = TextAlignment.Center,
VerticalAlignment = VerticalAlignment.Center
});
imageZoomTextBlock[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize13");
imageZoomTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BrandBlueSoftBrush");
imageToolbar.Children.Add(imageZoomTextBlock);

imageToolbar.Children.Add(CreateToolbarButton(38d, 34d, "L0131", OnImageZoomInClicked,
CreateFilledIcon("M11 4 H13 V11 H20 V13 H13 V20 H11 V13 H4 V11 H11 Z", 16d)));

var actualSizeText = new TextBlock
{
Text = "1:1",
FontWeight = FontWeight.SemiBold
};
actualSizeText[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize12");
actualSizeText[!TextBlock.ForegroundProperty] = ButtonForeground();
imageToolbar.Children.Add(CreateToolbarButton(44d, 34d, "L0005", OnImageActualSizeClicked, actualSizeText));

var saveAsIcon = CreateStrokedIcon("M12 4 V15 M8 11 L12 15 L16 11 M5 20 H19", 17d, 1.8);
saveAsIcon.StrokeJoin = PenLineJoin.Round;
imageToolbar.Children.Add(CreateToolbarButton(38d, 34d, "L0006", OnSaveAsClicked, saveAsIcon));

var videoToolbar = Register(nameScope, "VideoToolbar", new Grid
{
RowDefinitions = new RowDefinitions("Auto,Auto"),
RowSpacing = 10d,
IsVisible = false,
VerticalAlignment = VerticalAlignment.Center,
MaxWidth = 980d,
HorizontalAlignment = HorizontalAlignment.Center
});
toolbarGrid.Children.Add(videoToolbar);

var timelineGrid = new Grid
{
ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
ColumnSpacing = 12d
};
videoToolbar.Children.Add(timelineGrid);

var videoCurrentTimeTextBlock = Register(nameScope, "VideoCurrentTimeTextBlock", new TextBlock
{
Text = "00:00",
Width = 48d,
TextAlignment = TextAlignment.Right,
VerticalAlignment = VerticalAlignment.Center
});
videoCurrentTimeTextBlock[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize12");
videoCurrentTimeTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush");
timelineGrid.Children.Add(videoCurrentTimeTextBlock);

var videoPositionSlider = Register(nameScope, "VideoPositionSlider", new Slider
{
Minimum = 0d,
Maximum = 1000d,
VerticalAlignment = VerticalAlignment.Center
});
Grid.SetColumn(videoPositionSlider, 1);
videoPositionSlider.ValueChanged += OnVideoPositionSliderChanged;
timelineGrid.Children.Add(videoPositionSlider);

var videoDurationTextBlock = Register(nameScope, "VideoDurationTextBlock", new TextBlock
{
Text = "00:00",
Width = 48d,
VerticalAlignment = VerticalAlignment.Center
});
Grid.SetColumn(videoDurationTextBlock, 2);
videoDurationTextBlock[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("AppFontSize12");
videoDurationTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedInkBrush");
timelineGrid.Children.Add(videoDurationTextBlock);

var playbackGrid = new Grid
{
ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,*,Auto,Auto"),
ColumnSpacing = 10d
};
Grid.SetRow(playbackGrid, 1);
videoToolbar.Children.Add(playbackGrid);

playbackGrid.Children.Add(new Border());

var rewindButton = CreateToolbarButton(38d, 32d, "L0065", OnVideoRewindClicked,
CreateFilledIcon("M11 7 L5 12 L11 17 V7 Z M19 7 L13 12 L19 17 V7 Z", 18d));
Grid.SetColumn(rewindButton, 1);
playbackGrid.Children.Add(rewindButton);

var videoPlayPauseIcon = Register(nameScope, "VideoPlayPauseIcon", CreateStrokedIcon("M8 5 V19 M16 5 V19", 18d, 2.2));
var videoPlayPauseButton = Register(nameScope, "VideoPlayPauseButton",
CreateToolbarButton(48d, 36d, "L0127", OnVideoPlayPauseClicked, videoPlayPauseIcon));
Grid.SetColumn(videoPlayPauseButton, 2);
playbackGrid.Children.Add(videoPlayPauseButton);

var forwardButton = CreateToolbarButton(38d, 32d, "L0048", OnVideoForwardClicked,
CreateFilledIcon("M5 7 L11 12 L5 17 V7 Z M13 7 L19 12 L13 17 V7 Z", 18d));
Grid.SetColumn(forwardButton, 3);
playbackGrid.Children.Add(forwardButton);

var videoRateComboBox = Register(nameScope, "VideoRateComboBox", new ComboBox { Width = 82d });
Grid.SetColumn(videoRateComboBox, 5);
videoRateComboBox.Classes.Add("preview-rate");
foreach (var rate in new[] { "0.5x", "0.75x", "1.0x", "1.25x", "1.5x", "2.0x" })
{
videoRateComboBox.Items.Add(new ComboBoxItem { Content = rate });
}
videoRateComboBox.SelectionChanged += OnVideoRateChanged;
videoRateComboBox.SelectedIndex = 2;
playbackGrid.Children.Add(videoRateComboBox);

var videoFullscreenIcon = Register(nameScope, "VideoFullscreenIcon",
CreateStrokedIcon("M5 10 V5 H10 M14 5 H19 V10 M19 14 V19 H14 M10 19 H5 V14", 18d, 1.8));
videoFullscreenIcon.StrokeJoin = PenLineJoin.Round;
var fullscreenButton = CreateToolbarButton(38d, 32d, "L0148", OnVideoFullscreenClicked, videoFullscreenIcon);
Grid.SetColumn(fullscreenButton, 6);
playbackGrid.Children.Add(fullscreenButton);

var previewMenuHost = Register(nameScope, "PreviewMenuHost", new FloatingContextMenuHost());
Grid.SetRowSpan(previewMenuHost, 3);
previewRoot.Children.Add(previewMenuHost);

// 二维码识别结果对话框
var qrResultDialog = Register(nameScope, "QrResultDialog", new Grid
{
IsVisible = false,
Background = Solid(0x99030A14),
ZIndex = 80
});
Grid.SetRowSpan(qrResultDialog, 3);
previewRoot.Children.Add(qrResultDialog);

var qrDialogGrid = new Grid
{
RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
RowSpacing = 16d
};
qrResultDialog.Children.Add(new Border
{
Width = 410d,
MaxHeight = 520d,
Padding = new Thickness(24d),
CornerRadius = new CornerRadius(18d),
Background = Solid(0xFFF9FCFF),
BorderBrush = Solid(0xFFD5E4F6),
BorderThickness = new Thickness(1d),
BoxShadow = BoxShadows.Parse("0 28 70 0 #66000000"),
HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Center,
Child = qrDialogGrid
});

var qrHeaderPanel = new StackPanel { Spacing = 7d };
qrDialogGrid.Children.Add(qrHeaderPanel);

qrHeaderPanel.Children.Add(new Border
{
Width = 42d,
Height = 42d,
CornerRadius = new CornerRadius(13d),
Background = Solid(0xFFEAF4FF),
HorizontalAlignment = HorizontalAlignment.Left,
Child = new Path
{
Data = Geometry.Parse("M4 4 H10 V10 H4 Z M6 6 V8 H8 V6 Z M14 4 H20 V10 H14 Z M16 6 V8 H18 V6 Z M4 14 H10 V20 H4 Z M6 16 V18 H8 V16 Z M14 14 H16 V16 H14 Z M18 14 H20 V18 H18 Z M14 18 H18 V20 H14 Z"),
Fill = Solid(0xFF2384FF),
Width = 22d,
Height = 22d,
Stretch = Stretch.Uniform,
HorizontalAlignment = HorizontalAlignment.Center,
VerticalAlignment = VerticalAlignment.Center
}
});

qrHeaderPanel.Children.Add(Register(nameScope, "QrDialogTitleTextBlock", new TextBlock
{
Text = "二维码内容",
FontSize = 18d,
FontWeight = FontWeight.SemiBold,
Foreground = Solid(0xFF111827),
TextWrapping = TextWrapping.Wrap
}));

qrHeaderPanel.Children.Add(Register(nameScope, "QrDialogMessageTextBlock", new TextBlock
{
Text = "识别到以下内容",
FontSize = 13d,
LineHeight = 20d,
Foreground = Solid(0xFF64748B),
TextWrapping = TextWrapping.Wrap
}));

var qrDialogContentTextBox = Register(nameScope, "QrDialogContentTextBox", new TextBox
{
MinHeight = 74d,
MaxHeight = 190d,
Padding = new Thickness(12d, 10d, 12d, 10d),
IsReadOnly = true,
AcceptsReturn = true,
TextWrapping = TextWrapping.Wrap,
Background = Solid(0xFFF2F6FB),
BorderBrush = Solid(0xFFDCE7F3),
BorderThickness = new Thickness(1d),
CornerRadius = new CornerRadius(10d),
Foreground = Solid(0xFF334155),
FontSize = 12d
});
Grid.SetRow(qrDialogContentTextBox, 1);
ScrollViewer.SetVerticalScrollBarVisibility(qrDialogContentTextBox, ScrollBarVisibility.Auto);
qrDialogGrid.Children.Add(qrDialogContentTextBox);

var qrDialogProgressBar = Register(nameScope, "QrDialogProgressBar", new ProgressBar
{
IsVisible = false,
IsIndeterminate = true,
Height = 4d,
CornerRadius = new CornerRadius(2d),
Foreground = Solid(0xFF2384FF),
Background = Solid(0xFFDCEEFF)
});
Grid.SetRow(qrDialogProgressBar, 2);
qrDialogGrid.Children.Add(qrDialogProgressBar);

var qrDialogButtonGrid = new Grid
{
ColumnDefinitions = new ColumnDefinitions("*,*"),
ColumnSpacing = 12d
};
Grid.SetRow(qrDialogButtonGrid, 3);
qrDialogGrid.Children.Add(qrDialogButtonGrid);

var qrDialogCancelButton = Register(nameScope, "QrDialogCancelButton", new Button
{
Content = "取消",
MinHeight = 40d,
CornerRadius = new CornerRadius(11d),
Background = Solid(0xFFF2F6FB),
BorderBrush = Solid(0xFFDCE7F3),
BorderThickness = new Thickness(1d),
Foreground = Solid(0xFF334155)
});
qrDialogCancelButton.Click += OnQrDialogCancelClicked;
qrDialogButtonGrid.Children.Add(qrDialogCancelButton);

var qrDialogConfirmButton = Register(nameScope, "QrDialogConfirmButton", new Button
{
Content = "确定",
MinHeight = 40d,
CornerRadius = new CornerRadius(11d),
Background = Solid(0xFF2384FF),
BorderBrush = Solid(0xFF2384FF),
BorderThickness = new Thickness(1d),
Foreground = Solid(0xFFFFFFFF)
});
Grid.SetColumn(qrDialogConfirmButton, 1);
qrDialogConfirmButton.Click += OnQrDialogConfirmClicked;
qrDialogButtonGrid.Children.Add(qrDialogConfirmButton);

NameScope.SetNameScope(this, nameScope);
nameScope.Complete();
}

private static T Register<T>(NameScope nameScope, string name, T element) where T : StyledElement
{
element.Name = name;
nameScope.Register(name, element);
return element;
}

private static IBrush Solid(uint argb) => new ImmutableSolidColorBrush(argb);

/// <summary>
/// The binding resolves against the nearest Button ancestor, so the hover and pressed style colours
/// reach the glyphs; outside a Button it finds no source.
/// </summary>
private static Binding ButtonForeground() => new Binding("Foreground")
{
RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
};

private static Button CreateToolbarButton(double width, double height, string toolTipKey, EventHandler<RoutedEventArgs> onClick, Control content)
{
var button = new Button
{
Width = width,
Height = height,
Padding = new Thickness(0d),
Content = content
};
button.Classes.Add("preview-toolbar-button");
// The tooltip, not the content, carries the localized label, because these buttons show only
// icons.
SetTranslated(button, ToolTip.TipProperty, toolTipKey);
button.Click += onClick;
return button;
}

private static Path CreateFilledIcon(string data, double size)
{
var icon = new Path
{
Data = Geometry.Parse(data),
Width = size,
Height = size,
Stretch = Stretch.Uniform
};
icon[!Shape.FillProperty] = ButtonForeground();
return icon;
}

private static Path CreateStrokedIcon(string data, double size, double thickness)
{
var icon = new Path
{
Data = Geometry.Parse(data),
StrokeThickness = thickness,
StrokeLineCap = PenLineCap.Round,
Width = size,
Height = size,
Stretch = Stretch.Uniform
};
icon[!Shape.StrokeProperty] = ButtonForeground();
return icon;
}

/// <summary>
/// 按本地化键为目标属性设置文本，支持返回绑定或直接值的翻译结果。
/// </summary>
private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
{
// The extension may hand back a binding or a plain value, so both outcomes are applied below.
var value = new TrExtension { Key = key }.ProvideValue(new TranslationTarget(target, property));
if (value is IBinding binding)
{
target.Bind(property, binding);
}
else
{
target.SetValue(property, value);
}
}

private sealed class TranslationTarget : IServiceProvider, IProvideValueTarget
{
public TranslationTarget(object targetObject, object targetProperty)
{
TargetObject = targetObject;
TargetProperty = targetProperty;
}

public object TargetObject { get; }
public object TargetProperty { get; }

/// <summary>
/// Only IProvideValueTarget is answered, with this object itself; any other service request gets
/// null.
/// </summary>
public object? GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
}
}

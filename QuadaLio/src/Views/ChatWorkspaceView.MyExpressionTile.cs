/*
 * Builds the 42×42 button shown for each of the user's own expression items, and the data template
 * for expression sections. Its hover and click handlers read the item from the button's Tag. A
 * plus icon and a remote image share one grid cell, and the item's IsAddItem and HasImage values
 * decide which one shows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    private Button CreateMyExpressionItemButton()
    {
        var button = new Button
        {
            Width = 42,
            Height = 42
        };
        button.Classes.Add("expression-item");
        // A binding with no path sets Tag to the whole DataContext.
        button.Bind(Control.TagProperty, new Binding());
        button.PointerEntered += OnMyExpressionPointerEntered;
        // Pointer exit uses the shared preview handler, while pointer entry has its own.
        button.PointerExited += OnExpressionPreviewPointerExited;
        button.Click += OnExpressionItemClicked;

        var addIcon = new Path
        {
            Data = Geometry.Parse("M12 5 V19 M5 12 H19"),
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        addIcon.Bind(Visual.IsVisibleProperty, new Binding("IsAddItem"));
        // The stroke follows the MutedInkBrush resource and updates if that resource changes.
        addIcon.Bind(Shape.StrokeProperty, addIcon.GetResourceObservable("MutedInkBrush"));

        var image = new RemoteImageView
        {
            Width = 32,
            Height = 32
        };
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        image.Bind(RemoteImageView.ImageUrlProperty, new Binding("ImageUrl"));

        var grid = new Grid();
        grid.Children.Add(addIcon);
        grid.Children.Add(image);
        button.Content = grid;

        return button;
    }

    private IDataTemplate CreateExpressionSectionTemplate()
    {
        // The section state passed in is not used here, so the content must get its data through
        // its own bindings.
        return new FuncDataTemplate<ExpressionSectionRenderState>((_, _) => CreateExpressionSectionContent());
    }
}

/*
 * Builds Avalonia controls in code for picking expressions: 42x42 buttons showing a 32x32 remote
 * image, a centered wrapping panel to hold them, and a data template for expression sections. Each
 * button carries its data item in Tag and sends clicks to OnExpressionItemClicked.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using QuadaLio.Controls;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView : UserControl
{
    private Control BuildExpressionItemButton()
    {
        var button = new Button();
        button.Classes.Add("expression-item");
        button.Width = 42.0;
        button.Height = 42.0;
        // An empty Binding binds Tag to the DataContext itself, so the clicked item can be reached
        // through the button.
        button.Bind(Control.TagProperty, new Binding());
        button.Click += OnExpressionItemClicked;

        var image = new RemoteImageView();
        button.Content = image;
        image.Width = 32.0;
        image.Height = 32.0;
        image.Bind(RemoteImageView.ImageUrlProperty, new Binding("ImageUrl"));
        return button;
    }

    private Control BuildExpressionPanel()
    {
        return new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Builds a button identical to BuildExpressionItemButton's, with the same class, size,
    /// bindings and handler.
    /// </summary>
    private Control BuildSectionExpressionItemButton()
    {
        var button = new Button();
        button.Classes.Add("expression-item");
        button.Width = 42.0;
        button.Height = 42.0;
        button.Bind(Control.TagProperty, new Binding());
        button.Click += OnExpressionItemClicked;

        var image = new RemoteImageView();
        button.Content = image;
        image.Width = 32.0;
        image.Height = 32.0;
        image.Bind(RemoteImageView.ImageUrlProperty, new Binding("ImageUrl"));
        return button;
    }

    private IDataTemplate BuildExpressionSectionTemplate()
    {
        // Both lambda arguments are discarded, so every section's content is built the same way.
        return new FuncDataTemplate<ExpressionSectionRenderState>(
            (_, _) => BuildExpressionSectionContent());
    }
}

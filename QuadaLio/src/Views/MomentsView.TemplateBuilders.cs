using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace QuadaLio.Views;

// The image grid and comment pieces the moment card builder calls.
public partial class MomentsView
{
    private partial class TemplateBuilders
    {
        public static object BuildImageGridPanel(IServiceProvider serviceProvider) => new UniformGrid { Columns = 3 };

        /// <summary>One grid image; the press handler needs the view as the root object.</summary>
        public static object BuildMomentImage(IServiceProvider serviceProvider) =>
            (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject is MomentsView view
                ? view.CreateMomentImageTemplate().Build(null)!
                : new Border();

        public static object BuildMomentText(IServiceProvider serviceProvider) => CreateMomentTextTemplate().Build(null)!;
    }

    /// <summary>
    /// Gives the feed its moment cards (with delete), the composer its attachment tiles (with
    /// remove) and the audience picker its friend tiles.
    /// </summary>
    private void UseMomentTemplates()
    {
        MomentFeedListBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)TemplateBuilders.BuildMomentCard(new RootServices(this)));
        MomentAttachmentsList.ItemTemplate = MomentAttachmentTemplate;
        MomentAttachmentsList.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        MomentAudienceFriendsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildMomentAudienceFriendItem());
        MomentAudienceFriendsList.ItemsPanel = new FuncTemplate<Panel?>(BuildMomentAudienceFriendsPanel);
    }

    private sealed class RootServices(MomentsView root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;
        public object IntermediateRootObject => root;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}

using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace QuadaLio.Views;

// The image grid and comment pieces the moment card builder calls.
public partial class MomentsView
{
    private partial class XamlClosure_18
    {
        public static object Build_3(IServiceProvider serviceProvider) => new UniformGrid { Columns = 3 };

        /// <summary>One grid image; the press handler needs the view as the root object.</summary>
        public static object Build_4(IServiceProvider serviceProvider) =>
            (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject is MomentsView view
                ? view.CreateMomentImageTemplate().Build(null)!
                : new Border();

        public static object Build_5(IServiceProvider serviceProvider) => CreateMomentTextTemplate().Build(null)!;
    }
}

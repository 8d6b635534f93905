/*
 * Builds in code the visual for one batch task row and the items panel that hosts such rows. The
 * row is a rounded border around three stacked lines of text. Its texts and most brushes are bound
 * by name to the row's data context, while font sizes, line heights and the border brush come from
 * dynamic resources, so theme or size changes apply without rebuilding. Both builders ignore the
 * service provider they receive and return a new control on every call.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace QuadaLio.Views;

public partial class ContactsView : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Each binding path is resolved at run time against whatever DataContext the row receives,
        /// so a misspelled or absent property just leaves that target at its default value instead
        /// of failing.
        /// </summary>
        public static object BuildBatchTaskRow(IServiceProvider serviceProvider)
        {
            // The "!" on a property forms a binding descriptor, so assigning a Binding or
            // DynamicResourceExtension here binds the property rather than setting a fixed value;
            // the 11 padding and 16 corner radius are fixed.
            return new Border
            {
                Classes = { "batch-task-row" },
                Padding = new Avalonia.Thickness(11),
                [ !Border.BackgroundProperty ] = new Avalonia.Data.Binding("BackgroundBrush"),
                [ !Border.BorderBrushProperty ] = new DynamicResourceExtension("LineBrush"),
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(16),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    RowSpacing = 5,
                    Children =
                    {
                        new Grid
                        {
                            // The star column takes whatever width the status text leaves, so the
                            // title is the part that gets trimmed with an ellipsis while the
                            // auto-sized status stays whole, with an 8 px gap between them.
                            ColumnDefinitions = new ColumnDefinitions
                            {
                                new ColumnDefinition(1, GridUnitType.Star),
                                new ColumnDefinition(GridLength.Auto)
                            },
                            ColumnSpacing = 8,
                            Children =
                            {
                                new TextBlock
                                {
                                    // With no Grid.Column set, the title sits in column 0, and the
                                    // inner grid itself defaults to row 0 of the outer grid.
                                    [ !TextBlock.TextProperty ] = new Avalonia.Data.Binding("ContentText"),
                                    Classes = { "batch-task-file" },
                                    [ !TextBlock.FontSizeProperty ] = new DynamicResourceExtension("AppFontSize12"),
                                    [ !TextBlock.LineHeightProperty ] = new DynamicResourceExtension("AppLineHeight18"),
                                    FontWeight = FontWeight.SemiBold,
                                    [ !TextBlock.ForegroundProperty ] = new Avalonia.Data.Binding("TitleBrush"),
                                    TextTrimming = TextTrimming.CharacterEllipsis
                                },
                                new TextBlock
                                {
                                    [ Grid.ColumnProperty ] = 1,
                                    [ !TextBlock.TextProperty ] = new Avalonia.Data.Binding("StatusText"),
                                    Classes = { "batch-task-meta" },
                                    [ !TextBlock.FontSizeProperty ] = new DynamicResourceExtension("AppFontSize10p5"),
                                    FontWeight = FontWeight.SemiBold,
                                    [ !TextBlock.ForegroundProperty ] = new Avalonia.Data.Binding("StatusBrush")
                                }
                            }
                        },
                        new TextBlock
                        {
                            [ Grid.RowProperty ] = 1,
                            [ !TextBlock.TextProperty ] = new Avalonia.Data.Binding("ResultText"),
                            Classes = { "batch-task-result" },
                            [ !TextBlock.FontSizeProperty ] = new DynamicResourceExtension("AppFontSize10p5"),
                            [ !TextBlock.LineHeightProperty ] = new DynamicResourceExtension("AppLineHeight16"),
                            [ !TextBlock.ForegroundProperty ] = new Avalonia.Data.Binding("MetaBrush"),
                            TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        new Grid
                        {
                            [ Grid.RowProperty ] = 2,
                            ColumnDefinitions = new ColumnDefinitions
                            {
                                new ColumnDefinition(1, GridUnitType.Star),
                                new ColumnDefinition(GridLength.Auto)
                            },
                            Children =
                            {
                                new TextBlock
                                {
                                    // The bottom line has no column spacing, so the created-at
                                    // text and the right-aligned progress text in the auto column
                                    // can touch when space is tight.
                                    [ !TextBlock.TextProperty ] = new Avalonia.Data.Binding("CreatedAtText"),
                                    Classes = { "batch-task-meta" },
                                    [ !TextBlock.FontSizeProperty ] = new DynamicResourceExtension("AppFontSize10"),
                                    [ !TextBlock.ForegroundProperty ] = new Avalonia.Data.Binding("MetaBrush")
                                },
                                new TextBlock
                                {
                                    [ Grid.ColumnProperty ] = 1,
                                    [ !TextBlock.TextProperty ] = new Avalonia.Data.Binding("ProgressText"),
                                    Classes = { "batch-task-meta" },
                                    [ !TextBlock.FontSizeProperty ] = new DynamicResourceExtension("AppFontSize10"),
                                    [ !TextBlock.ForegroundProperty ] = new Avalonia.Data.Binding("MetaBrush")
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Serves as a panel template: every call yields a separate VirtualizingStackPanel, so
        /// panels are never shared between lists.
        /// </summary>
        public static object BuildVirtualizingPanel(IServiceProvider serviceProvider)
        {
            var panel = new VirtualizingStackPanel();
            // Keeps items realized beyond the visible area, by a factor of 1.25 of the viewport,
            // so scrolling shows rows that are already built; Template priority lets a locally set
            // value still take precedence.
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 1.25, BindingPriority.Template);
            return panel;
        }
    }
}

/*
 * Bundles seven Avalonia colors into one immutable value that compares equal field by field.
 */
using Avalonia.Media;
using Avalonia.Threading;
namespace QuadaLio.Appearance;
public readonly record struct WallpaperChromeColors(
    Color Tint,
    Color Primary,
    Color Secondary,
    Color Surface,
    Color Control,
    Color Hover,
    Color Separator);

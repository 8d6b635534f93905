/*
 * Holds one sticker pack tab's display data, normalized once in the constructor, and a selection
 * flag that raises change notifications.
 */
using System;

namespace QuadaLio.ViewModels;

public sealed class StickerPackTabItemViewModel : ViewModelBase
{
    private bool _isSelected;

    public StickerPackTabItemViewModel(string id, string name, string version = "", string coverUrl = "", int totalCount = 0)
    {
        Id = (id ?? string.Empty).Trim();
        // A blank name falls back to the trimmed Id.
        Name = string.IsNullOrWhiteSpace(name) ? Id : name.Trim();
        Version = (version ?? string.Empty).Trim();
        CoverUrl = (coverUrl ?? string.Empty).Trim();
        // Negative counts are clamped to 0.
        TotalCount = Math.Max(0, totalCount);
    }

    public string Id { get; }

    public string Name { get; }

    public string Version { get; }

    public string CoverUrl { get; }

    public int TotalCount { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

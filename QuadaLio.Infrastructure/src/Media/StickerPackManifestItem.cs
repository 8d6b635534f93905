namespace QuadaLio.Infrastructure.Media;

/// <summary>
/// 表情包预设清单项
/// </summary>
public sealed record StickerPackManifestItem(
    string Id,
    string Title,
    string FileName,
    string LocalPath,
    int Sort);

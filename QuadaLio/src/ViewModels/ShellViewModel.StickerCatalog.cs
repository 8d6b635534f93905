using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Store sticker details by sticker id. A lookup is shared by every bubble showing the same
    /// sticker; a failed lookup is forgotten so a later bubble tries again.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<StickerCatalogItem?>> _stickerCatalogLookups = new(StringComparer.Ordinal);

    /// <summary>
    /// Resolves a store sticker id to its catalog entry (pack, file name, download URL), for
    /// bubbles whose sticker could not be loaded from the URLs the message carried. Returns null
    /// for a blank id or when the lookup fails.
    /// </summary>
    private Task<StickerCatalogItem?> ResolveStickerCatalogItemAsync(string stickerId)
    {
        if (string.IsNullOrWhiteSpace(stickerId))
        {
            return Task.FromResult<StickerCatalogItem?>(null);
        }

        var id = stickerId.Trim();
        return _stickerCatalogLookups.GetOrAdd(id, LookUpStickerCatalogItemAsync);
    }

    private async Task<StickerCatalogItem?> LookUpStickerCatalogItemAsync(string stickerId)
    {
        try
        {
            return await _stickerPackDownloadService.GetStickerAsync(_session, stickerId, ShellLifetimeToken);
        }
        catch (OperationCanceledException)
        {
            _stickerCatalogLookups.TryRemove(stickerId, out _);
            return null;
        }
        catch (Exception exception)
        {
            _stickerCatalogLookups.TryRemove(stickerId, out _);
            AppDebugLog.Exception("sticker-catalog", exception);
            return null;
        }
    }
}

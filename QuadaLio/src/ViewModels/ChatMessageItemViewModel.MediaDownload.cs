namespace QuadaLio.ViewModels;

/// <summary>
/// The message's downloadable media (voice, or the previewed image or video) and the action of a
/// notice card.
/// </summary>
public sealed partial class ChatMessageItemViewModel
{
    private string _offlineMediaPath = string.Empty;
    private bool _isMediaDownloading;

    /// <summary>
    /// The address the message's media is fetched from: the voice file for voice messages, the
    /// preview otherwise.
    /// </summary>
    public string DownloadableMediaUrl => IsVoiceMessage ? VoiceUrl : MediaPreviewUrl;

    public bool HasDownloadableContent => !string.IsNullOrWhiteSpace(DownloadableMediaUrl);

    /// <summary>
    /// True once the media sits on this machine: fetched into the cache here, or a local file the
    /// message points at.
    /// </summary>
    public bool IsMediaAvailableOffline
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_offlineMediaPath) && File.Exists(_offlineMediaPath))
            {
                return true;
            }

            var url = DownloadableMediaUrl.Trim();
            return url.Length > 0
                && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.IsFile
                && File.Exists(uri.LocalPath);
        }
    }

    public bool CanRetryMediaDownload => HasDownloadableContent && !_isMediaDownloading;

    /// <summary>
    /// "Bill" opens the payment bill of a payment card; "Preview" opens a notice's media; empty
    /// when the card has no action.
    /// </summary>
    public string NoticeActionMode => IsPaymentCardMessage ? "Bill" : CanPreviewNoticeMedia ? "Preview" : string.Empty;

    public string? NoticeActionBillId => IsPaymentCardMessage ? PaymentBillId : null;

    public bool HasNoticeAction => NoticeActionMode.Length > 0;

    internal void BeginMediaDownload()
    {
        _isMediaDownloading = true;
        OnPropertyChanged(nameof(CanRetryMediaDownload));
    }

    /// <summary>
    /// Ends a download; a blank path means it failed and the media stays remote.
    /// </summary>
    internal void CompleteMediaDownload(string? localPath)
    {
        _isMediaDownloading = false;
        if (!string.IsNullOrWhiteSpace(localPath))
        {
            _offlineMediaPath = localPath;
        }

        OnPropertyChanged(nameof(IsMediaAvailableOffline));
        OnPropertyChanged(nameof(CanRetryMediaDownload));
    }
}

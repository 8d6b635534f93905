/*
 * Shows one friend application from the current user's side and takes the other party as the
 * sender or the receiver depending on direction. Its only mutable state is Status and IsHandling.
 * Both setters call RefreshHandleState, which renotifies every text, brush and flag derived from
 * them. Approve and reject are offered only for incoming applications with Status 0 that are not
 * already being handled.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed class ContactApplicationItemViewModel : ViewModelBase
{
    private int _status;
    private bool _isHandling;

    public ContactApplicationItemViewModel(
        FriendApplicationItem item,
        string currentUserId,
        string apiBaseUrl)
    {
        ApplicationId = item.Id;
        IsIncoming = item.IsIncoming;
        var peer = IsIncoming ? item.FromUser : item.ToUser;
        PeerId = peer.Id;
        Name = peer.DisplayName;
        // The username is trimmed and stripped of leading @ signs before one is added back, so "
        // @@bob" shows as "@bob"; with no username the peer Id is shown instead.
        AccountText = string.IsNullOrWhiteSpace(peer.Username)
            ? "ID：" + peer.Id
            : "@" + peer.Username.Trim().TrimStart('@');
        AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(peer.Avatar, apiBaseUrl);
        AvatarText = BuildAvatarText(Name);
        Message = string.IsNullOrWhiteSpace(item.Message)
            ? L("对方没有填写申请说明")
            : item.Message.Trim();
        // The field is set directly so the constructor raises no change notifications.
        _status = item.Status;
        CreatedAtText = FormatTime(item.CreatedAt);
    }

    public string ApplicationId { get; }

    public string PeerId { get; }

    public string Name { get; }

    public string AccountText { get; }

    public string AvatarUrl { get; }

    public string AvatarText { get; }

    public string Message { get; }

    public bool IsIncoming { get; }

    public string DirectionText => IsIncoming ? L("收到的申请") : L("发出的申请");

    public string CreatedAtText { get; }

    public int Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
            {
                RefreshHandleState();
            }
        }
    }

    public bool IsHandling
    {
        get => _isHandling;
        set
        {
            if (SetProperty(ref _isHandling, value))
            {
                RefreshHandleState();
            }
        }
    }

    public string StatusText
    {
        get
        {
            if (IsHandling)
            {
                return L("处理中");
            }

            // While handling, the handling label takes precedence over the status; codes other
            // than 0, 1 and 2 get the fallback label.
            return Status switch
            {
                0 => L("待处理"),
                1 => L("已同意"),
                2 => L("已拒绝"),
                _ => L("未知")
            };
        }
    }

    public IBrush StatusBrush => Status switch
    {
        0 => new SolidColorBrush(Color.Parse("#F59E0B")),
        1 => new SolidColorBrush(Color.Parse("#16A34A")),
        2 => new SolidColorBrush(Color.Parse("#DC2626")),
        _ => ClientAppearanceManager.GetBrush("MutedInkBrush", "#64748B")
    };

    public string ApproveActionText => IsHandling ? L("处理中") : L("同意");

    public string RejectActionText => IsHandling ? L("处理中") : L("拒绝");

    /// <summary>
    /// Outgoing applications never offer actions, whatever their status.
    /// </summary>
    public bool CanShowHandleActions => IsIncoming && Status == 0;

    public bool CanHandle => CanShowHandleActions && !IsHandling;

    private void RefreshHandleState()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(ApproveActionText));
        OnPropertyChanged(nameof(RejectActionText));
        OnPropertyChanged(nameof(CanShowHandleActions));
        OnPropertyChanged(nameof(CanHandle));
    }

    private static string BuildAvatarText(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "IM";
        var trimmed = name.Trim();
        // Takes the first two UTF-16 chars of the trimmed name, so " Alice" gives "Al"; a blank
        // name gives "IM".
        return trimmed.Length <= 2 ? trimmed : trimmed[..2];
    }

    private static string FormatTime(DateTimeOffset? time)
    {
        // The year check uses the current local year, so only timestamps from another year include
        // the year.
        if (time is null) return string.Empty;
        var local = time.Value.ToLocalTime();
        return local.Year == DateTimeOffset.Now.Year
            ? local.ToString("MM-dd HH:mm")
            : local.ToString("yyyy-MM-dd HH:mm");
    }
}

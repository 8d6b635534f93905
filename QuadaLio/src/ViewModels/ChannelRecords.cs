/*
 * Adapts channel data into rows for channel lists, post feeds, permission toggles, member
 * management and friend picking. ChannelPostRow sends each post through the chat pipeline: it
 * builds a HistoryMessageItem and wraps it in a ChatMessageItemViewModel bubble. It also works out
 * edit and delete rights from the subscriber's identity and the subscription's Can checks. After
 * construction, only UpdateComments changes a post row, and it refreshes just the comment count.
 * ChannelRight and ChannelFriendChoice carry one mutable flag each, which raises change
 * notifications through SetProperty.
 */
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Channels;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Stickers;

namespace QuadaLio.ViewModels;

public sealed record ChannelRow(ChannelEntry Entry)
{
    public string Id => Entry.Channel.Id;
    public string Name => Entry.Channel.Name;
    /// <summary>
    /// An empty name falls back to "#" so the avatar placeholder is never blank.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "#";
    /// <summary>
    /// Role 3 maps to the owner label and 2 to the admin label; any other value, including 0 or 1,
    /// shows the plain subscribed label.
    /// </summary>
    public string Summary => Entry.Subscription.Role switch { 3 => "频道主", 2 => "管理员", _ => "已订阅" };
    /// <summary>
    /// Pinned and muted together give "置顶  免打扰", where the two spaces separate the labels; neither
    /// gives an empty string.
    /// </summary>
    public string Flags => (Entry.Subscription.Pinned ? "置顶  " : "") + (Entry.Subscription.Muted ? "免打扰" : "");
}

/// <summary>频道帖子列表行，正文以聊天气泡（<see cref="ChatMessageItemViewModel"/>）渲染。</summary>
public sealed class ChannelPostRow
{
    public ChannelPostRow(ChannelPost post, ChannelSubscription sub, string name = "频道", string api = "", Func<ChannelPostRow, Task> comments = null, Func<string, Task<StickerCatalogItem>> stickers = null)
    {
        Post = post;
        // Editing needs a real sequence (not "0"), message type 1, a live post, the subscriber as
        // author and Can(2).
        CanEdit = post.PostSeq != "0" && post.MsgType == 1 && !post.Deleted && !post.IsRevoke && post.AuthorId == sub.UserId && sub.Can(2);
        // Can(4) allows deleting any live post; without it, the subscriber may delete only their
        // own post, and only when Can(1) holds.
        CanDelete = post.PostSeq != "0" && !post.Deleted && !post.IsRevoke && ((sub.Can(4)) || (post.AuthorId == sub.UserId && sub.Can(1)));
        // An unparseable CreatedAt falls back to the Unix epoch, so SendTimestamp becomes 0.
        DateTimeOffset createdAt = DateTimeOffset.TryParse(post.CreatedAt, out var parsedCreatedAt) ? parsedCreatedAt : DateTimeOffset.UnixEpoch;
        // Chat type 3 and a "channel:" conversation id let the chat bubble render a channel post
        // like a message.
        var item = new HistoryMessageItem
        {
            MessageId = post.Id,
            ConversationId = "channel:" + post.ChannelId,
            ConversationSeq = post.PostSeq,
            ChatType = 3,
            ToId = post.ChannelId,
            MessageType = post.MsgType,
            FromUserId = post.AuthorId,
            FromNickname = post.AuthorNickname == "" ? "用户" : post.AuthorNickname,
            FromAvatarUrl = MediaUrlResolver.ResolveMediaUrl(post.AuthorAvatar, api),
            FromRole = post.AuthorRole,
            FromRoleLabel = post.AuthorRole == 3 ? "频道主" : post.AuthorRole == 2 ? "管理员" : "",
            IsRevoked = post.IsRevoke,
            OperatorUserId = post.OperatorUid,
            OperatorNickname = post.OperatorNickname,
            ContentText = post.Text,
            RawContent = post.Content,
            ApiBaseUrl = api,
            SendTimestamp = createdAt.ToUnixTimeSeconds(),
            SendTimeText = createdAt.ToLocalTime().ToString("HH:mm"),
        };
        Bubble = new(item, sub.UserId, stickers, "");
        // The comment entry shows only for a real, live post with comments enabled and a callback
        // supplied; the command passes this row to that callback.
        Bubble.ConfigureChannelComments(post.PostSeq != "0" && !post.Deleted && !post.IsRevoke && post.CommentsEnabled && comments is not null, post.CommentCount, comments is null ? null : new AsyncRelayCommand(() => comments(this)));
    }

    public ChannelPost Post { get; private set; }
    public string Text => Post.Text;
    /// <summary>
    /// Unlike the constructor's epoch fallback, an unparseable date yields an empty string here.
    /// </summary>
    public string Timestamp => DateTimeOffset.TryParse(Post.CreatedAt, out var t) ? t.ToLocalTime().ToString("MM-dd HH:mm") : "";
    /// <summary>是否含 <c>[微笑]</c> 这类表情占位符 —— 用于在 XAML 里换用 <see cref="EmojiTextView"/> 渲染。</summary>
    public bool HasEmoji => EmojiTextView.ContainsEmojiToken(Text);
    public bool CanEdit { get; }
    public bool CanDelete { get; }
    /// <summary>构造时投影自 <see cref="Post"/> 的内嵌气泡 VM。</summary>
    public ChatMessageItemViewModel Bubble { get; }

    public void UpdateComments(ChannelPost post)
    {
        Post = post;
        // The visibility flag and command stay as built; only the count changes. The bubble's text
        // and author still come from the original post.
        Bubble.ConfigureChannelComments(Bubble.ShowChannelComments, post.CommentCount, Bubble.OpenChannelCommentsCommand);
    }
}

public sealed class ChannelRight(string title, int bit) : ViewModelBase
{
    private bool _enabled;
    public string Title { get; } = title;
    public int Bit { get; } = bit;
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
}

public sealed class ChannelManagementRow
{
    public required string Title { get; init; }
    public required string Summary { get; init; }
    public string AvatarUrl { get; init; } = "";
    public string AvatarText => Title.Length > 0 ? Title[..1] : "#";
    public ChannelMember Member { get; init; } = null!;
    public bool CanAdmin { get; init; }
    public bool CanDemote { get; init; }
    public bool CanBan { get; init; }
    public bool CanRemove { get; init; }
    /// <summary>
    /// CanDemote is not counted here, so a row with only demote rights reports no actions.
    /// </summary>
    public bool HasActions => CanAdmin || CanBan || CanRemove;
    public required RelayCommand EditCommand { get; init; }
    public required RelayCommand DemoteCommand { get; init; }
    public required RelayCommand BanCommand { get; init; }
    public string BanTitle { get; init; } = "限制订阅";
    public required RelayCommand RemoveCommand { get; init; }
}

public sealed class ChannelFriendChoice(FriendListItem friend, string api) : ViewModelBase
{
    public string Id => friend.FriendId;
    public string Title => friend.DisplayName;
    public string Summary => friend.AccountText;
    /// <summary>
    /// The avatar URL is resolved again on each read against the given API base.
    /// </summary>
    public string AvatarUrl => MediaUrlResolver.ResolveAvatarUrl(friend.Avatar, api);
    public string AvatarText => Title.Length > 0 ? Title[..1] : "#";
    private bool _selected;
    public bool Selected { get => _selected; set => SetProperty(ref _selected, value); }
}

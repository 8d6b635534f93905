/*
 * Shows one reaction on a chat message: its trimmed reaction text, count, optional user avatar,
 * and whether it equals the current user's reaction. Apply sets all of these and can be called
 * again with newer counts. Changes to UserAvatarUrl and IsMine raise notifications for the
 * properties derived from them, so bindings to HasUserAvatar and the three brushes update.
 */
using Avalonia.Media;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Messages;

namespace QuadaLio.ViewModels;

public sealed class ChatMessageReactionItemViewModel : ViewModelBase
{
    private bool _isMine;
    private string _countText = string.Empty;
    private string _userAvatarUrl = string.Empty;
    private static readonly IBrush NormalBackgroundBrush = ClientAppearanceManager.GetBrush("SoftPanelBrush", "#F6F8FB");
    private static readonly IBrush MineBackgroundBrush = ClientAppearanceManager.GetBrush("BrandBlueSoftBrush", "#EAF4FF");
    private static readonly IBrush NormalBorderBrush = ClientAppearanceManager.GetBrush("LineBrush", "#DDE5EF");
    private static readonly IBrush MineBorderBrush = ClientAppearanceManager.GetBrush("BrandBlueBorderBrush", "#8BC3FF");
    private static readonly IBrush NormalTextBrush = ClientAppearanceManager.GetBrush("MutedInkBrush", "#667085");
    private static readonly IBrush MineTextBrush = ClientAppearanceManager.GetBrush("BrandBlueBrush", "#2384FF");

    public ChatMessageReactionItemViewModel(
        ChatMessageItemViewModel message,
        MessageReactionCountItem item,
        string myReaction)
    {
        Message = message;
        Reaction = item.Reaction.Trim();
        // Reaction is trimmed before Apply runs, so the comparison with myReaction uses the
        // trimmed value.
        Apply(item, myReaction);
    }

    public ChatMessageItemViewModel Message { get; }

    public string Reaction { get; }

    public string CountText
    {
        get => _countText;
        private set => SetProperty(ref _countText, value);
    }

    public string UserAvatarUrl
    {
        get => _userAvatarUrl;
        private set
        {
            if (SetProperty(ref _userAvatarUrl, value))
            {
                OnPropertyChanged(nameof(HasUserAvatar));
            }
        }
    }

    public bool HasUserAvatar => !string.IsNullOrWhiteSpace(UserAvatarUrl);

    public bool IsMine
    {
        get => _isMine;
        private set
        {
            if (SetProperty(ref _isMine, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(CountBrush));
            }
        }
    }

    public IBrush BackgroundBrush => IsMine ? MineBackgroundBrush : NormalBackgroundBrush;

    public IBrush BorderBrush => IsMine ? MineBorderBrush : NormalBorderBrush;

    public IBrush CountBrush => IsMine ? MineTextBrush : NormalTextBrush;

    public void Apply(MessageReactionCountItem item, string myReaction)
    {
        // A blank count shows as "0"; " 3 " shows as "3".
        CountText = string.IsNullOrWhiteSpace(item.Count) ? "0" : item.Count.Trim();
        var avatarUrl = item.UserAvatarUrl.Trim();
        // A blank incoming URL replaces the stored one only when none is stored yet, so an update
        // that carries no avatar keeps the earlier one.
        if (!string.IsNullOrWhiteSpace(avatarUrl) || string.IsNullOrWhiteSpace(UserAvatarUrl))
        {
            UserAvatarUrl = avatarUrl;
        }
        // The comparison is ordinal and case-sensitive; a null myReaction never matches.
        IsMine = string.Equals(Reaction, myReaction?.Trim(), StringComparison.Ordinal);
    }
}

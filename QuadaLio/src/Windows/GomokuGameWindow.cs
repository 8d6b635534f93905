/*
 * Shows one gomoku game between the current user and a single peer, and turns board clicks and the
 * action buttons into coordinator calls. ApplyGame is the central redraw: it fills the players,
 * board, phase text and buttons from a GomokuGameInfo snapshot. RunActionAsync wraps each
 * coordinator call, feeds the returned snapshot back into ApplyGame and can then close the window.
 * The _busy flag is shared between them, so only one request runs at a time and input stays
 * disabled while it is in flight. Button clicks are routed through the _primaryAction and
 * _secondaryAction names that ApplyGame sets for the current phase.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace QuadaLio.Windows;

public partial class GomokuGameWindow : Window
{
    /// <summary>
    /// Set only by the full constructor; the methods that reach the server dereference it with the
    /// null-forgiving operator.
    /// </summary>
    private readonly GomokuCoordinator? _coordinator;
    private readonly string _peerName;
    private readonly string _peerAvatarUrl;
    private readonly string _currentUserAvatarUrl;
    /// <summary>
    /// Latest applied snapshot, replaced only in ApplyGame; once its Id is non-blank it pins the
    /// window to that one game.
    /// </summary>
    private QuadaLio.Infrastructure.Games.GomokuGameInfo _game;
    /// <summary>
    /// True while RunActionAsync awaits a coordinator call; it blocks new actions and disables the
    /// buttons and board.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Builds an inert window with an empty game, hidden buttons and a non-interactive board,
    /// without calling ApplyGame.
    /// </summary>
    public GomokuGameWindow()
    {
        _coordinator = null!;
        _game = new QuadaLio.Infrastructure.Games.GomokuGameInfo();
        _peerName = string.Empty;
        _peerAvatarUrl = string.Empty;
        _currentUserAvatarUrl = string.Empty;
        InitializeComponent();
        InitializePresentation();
        PrimaryButton.IsVisible = false;
        SecondaryButton.IsVisible = false;
        UpdateActionBarVisibility();
        BoardControl.IsInteractive = false;
    }

    /// <summary>
    /// A blank peer name falls back to a localized placeholder, and avatar URLs are trimmed with
    /// null becoming empty. InitializeComponent must run before InitializePresentation and
    /// ApplyGame, since both touch named controls.
    /// </summary>
    public GomokuGameWindow(
        GomokuCoordinator coordinator,
        QuadaLio.Infrastructure.Games.GomokuGameInfo game,
        string peerName,
        string peerAvatarUrl,
        string currentUserAvatarUrl)
    {
        _coordinator = coordinator;
        _game = game;
        _peerName = string.IsNullOrWhiteSpace(peerName)
            ? QuadaLio.Localization.LocalizedText.T("对方")
            : peerName.Trim();
        _peerAvatarUrl = peerAvatarUrl?.Trim() ?? string.Empty;
        _currentUserAvatarUrl = currentUserAvatarUrl?.Trim() ?? string.Empty;
        InitializeComponent();
        InitializePresentation();
        ApplyGame(game);
    }

    public string GameId => _game.Id;

    /// <summary>
    /// Ignores snapshots with a blank Id. Once the window holds a game, it also ignores snapshots
    /// for any other Id, so a window for one game is never repainted with another; the first
    /// non-blank snapshot is accepted while the current Id is still blank.
    /// </summary>
    public void ApplyGame(QuadaLio.Infrastructure.Games.GomokuGameInfo game)
    {
        if (string.IsNullOrWhiteSpace(game.Id) ||
            (!string.IsNullOrWhiteSpace(_game.Id) &&
             !string.Equals(_game.Id, game.Id, StringComparison.Ordinal)))
        {
            return;
        }

        // The stone sound plays only when the same game returns with a higher MoveCount, for
        // example 7 then 8; the first snapshot or an unchanged count stays silent.
        var moveApplied = !string.IsNullOrWhiteSpace(_game.Id) &&
            string.Equals(_game.Id, game.Id, StringComparison.Ordinal) &&
            game.MoveCount > _game.MoveCount;
        _game = game;
        FeedbackText.Text = string.Empty;
        var currentUserId = _coordinator!.CurrentUserId;
        var isInvitee = string.Equals(game.InviteeUserId, currentUserId, StringComparison.Ordinal);
        var isBlack = string.Equals(game.BlackUserId, currentUserId, StringComparison.Ordinal);
        var isWhite = string.Equals(game.WhiteUserId, currentUserId, StringComparison.Ordinal);
        var isMyTurn = game.IsPlaying &&
            string.Equals(game.CurrentTurnUserId, currentUserId, StringComparison.Ordinal);

        // Each seat shows the localized self label when the current user holds it and the peer
        // name otherwise; the avatar fallback text reuses that label.
        BlackPlayerText.Text = isBlack
            ? QuadaLio.Localization.LocalizedText.T("我")
            : _peerName;
        WhitePlayerText.Text = isWhite
            ? QuadaLio.Localization.LocalizedText.T("我")
            : _peerName;
        BlackPlayerAvatar.ImageUrl = isBlack ? _currentUserAvatarUrl : _peerAvatarUrl;
        BlackPlayerAvatar.FallbackText = BlackPlayerText.Text;
        WhitePlayerAvatar.ImageUrl = isWhite ? _currentUserAvatarUrl : _peerAvatarUrl;
        WhitePlayerAvatar.FallbackText = WhitePlayerText.Text;

        BoardControl.Board = game.Board;
        BoardControl.LastMoveRow = game.LastMoveRow;
        BoardControl.LastMoveColumn = game.LastMoveColumn;
        // 1 previews a black stone and 2 a white one, so a user in neither seat previews black.
        BoardControl.PreviewStone = isWhite ? 2 : 1;
        // Clicks count only on the user's own turn with no request in flight; UpdateBusyState
        // recomputes the same rule.
        BoardControl.IsInteractive = isMyTurn && !_busy;
        // At most one panel is highlighted, and none outside the playing phase.
        SetPlayerPanelActive(
            BlackPlayerPanel,
            game.IsPlaying && string.Equals(game.CurrentTurnUserId, game.BlackUserId, StringComparison.Ordinal));
        SetPlayerPanelActive(
            WhitePlayerPanel,
            game.IsPlaying && string.Equals(game.CurrentTurnUserId, game.WhiteUserId, StringComparison.Ordinal));
        PhaseBadge.IsVisible = true;
        PhaseText.Text = game.IsPending
            ? QuadaLio.Localization.LocalizedText.T("等待接受")
            : game.IsPlaying
                ? QuadaLio.Localization.LocalizedText.T("对局进行中")
                : QuadaLio.Localization.LocalizedText.T("本局已结束");

        // Both actions are cleared first, so a phase with fewer buttons cannot keep a stale action
        // from the previous snapshot.
        _primaryAction = string.Empty;
        _secondaryAction = string.Empty;
        PrimaryButton.IsVisible = false;
        SecondaryButton.IsVisible = false;

        // Pending: the invitee gets accept and decline, while the inviter gets only cancel.
        if (game.IsPending)
        {
            StatusText.Text = isInvitee
                ? QuadaLio.Localization.LocalizedText.T("对方邀请你下五子棋")
                : QuadaLio.Localization.LocalizedText.T("等待对方接受邀请");
            DetailText.Text = isInvitee
                ? QuadaLio.Localization.LocalizedText.T("接受后由邀请方执黑先行")
                : QuadaLio.Localization.LocalizedText.T("邀请有效期内可随时取消");

            if (isInvitee)
            {
                SetPrimary("accept", QuadaLio.Localization.LocalizedText.T("接受邀请"));
                SetSecondary("decline", QuadaLio.Localization.LocalizedText.T("拒绝"));
            }
            else
            {
                SetPrimary("cancel", QuadaLio.Localization.LocalizedText.T("取消邀请"));
            }
        }
        else if (game.IsPlaying)
        {
            // Playing: resign is offered to both players, even when it is not their turn.
            StatusText.Text = isMyTurn
                ? QuadaLio.Localization.LocalizedText.T("轮到你落子")
                : QuadaLio.Localization.LocalizedText.T("等待对方落子");
            DetailText.Text = string.Format(
                QuadaLio.Localization.LocalizedText.T("已落 {0} 手"),
                game.MoveCount);
            SetPrimary("resign", QuadaLio.Localization.LocalizedText.T("认输"));
        }
        else
        {
            // Finished games set no buttons, leaving only the close handler.
            StatusText.Text = ResolveFinishedTitle(game, currentUserId);
            DetailText.Text = ResolveFinishedDetail(game);
        }

        // Runs after FeedbackText and the buttons were reset above, so the bar hides when nothing
        // is left to show.
        UpdateBusyState();
        UpdateActionBarVisibility();
        // The sound file is optional; if the wav is absent from the application folder, moves are
        // silent.
        if (moveApplied && File.Exists(StoneSoundPath))
        {
            _stoneSoundPlayer.Play(StoneSoundPath);
        }
    }

    private void InitializePresentation()
    {
        BlackRoleText.Text = QuadaLio.Localization.LocalizedText.T("执黑");
        WhiteRoleText.Text = QuadaLio.Localization.LocalizedText.T("执白");
        // The sound player lives as long as the window and is disposed when the window closes.
        Closed += (_, _) => _stoneSoundPlayer.Dispose();
    }

    /// <summary>
    /// Toggles the active style class, adding it only when absent so the class list gets no
    /// duplicate entry.
    /// </summary>
    private static void SetPlayerPanelActive(Border panel, bool active)
    {
        if (active)
        {
            if (!panel.Classes.Contains("active"))
            {
                panel.Classes.Add("active");
            }

            return;
        }

        panel.Classes.Remove("active");
    }

    private readonly QuadaLio.Media.NotificationSoundPlayer _stoneSoundPlayer = new();
    private string _primaryAction = string.Empty;
    private string _secondaryAction = string.Empty;

    private void SetPrimary(string action, string title)
    {
        _primaryAction = action;
        PrimaryButton.Content = title;
        PrimaryButton.IsVisible = true;
    }

    private void SetSecondary(string action, string title)
    {
        _secondaryAction = action;
        SecondaryButton.Content = title;
        SecondaryButton.IsVisible = true;
    }

    /// <summary>
    /// Async void event handler; errors from the move are caught inside RunActionAsync.
    /// </summary>
    private async void OnCellSelected(object? sender, QuadaLio.Controls.GomokuCellSelectedEventArgs e)
    {
        if (_busy || !BoardControl.IsInteractive)
        {
            return;
        }

        // Row and column map to a flat index on a board 15 cells wide, so row 2, column 3 gives
        // 33. Out-of-range indexes and cells not holding '0' are dropped before any request.
        var index = e.Row * 15 + e.Column;
        if (index < 0 || index >= _game.Board.Length || _game.Board[index] != '0')
        {
            return;
        }

        // The move is sent with the Version of the snapshot the user was looking at.
        await RunActionAsync(() =>
            _coordinator!.MoveAsync(GameId, e.Row, e.Column, _game.Version))
            .ConfigureAwait(true);
    }

    private async void OnPrimaryClicked(object? sender, RoutedEventArgs e)
    {
        await RunNamedActionAsync(_primaryAction).ConfigureAwait(true);
    }

    private async void OnSecondaryClicked(object? sender, RoutedEventArgs e)
    {
        await RunNamedActionAsync(_secondaryAction).ConfigureAwait(true);
    }

    /// <summary>
    /// Maps the stored action name to a coordinator call, and an empty or unknown name completes
    /// without doing anything. Decline, cancel and resign close the window on success, while accept
    /// keeps it open to show the started game.
    /// </summary>
    private Task RunNamedActionAsync(string action)
    {
        return action switch
        {
            "accept" => RunActionAsync(() => _coordinator!.AcceptAsync(GameId)),
            "decline" => RunActionAsync(() => _coordinator!.DeclineAsync(GameId), closeOnSuccess: true),
            "cancel" => RunActionAsync(() => _coordinator!.CancelAsync(GameId), closeOnSuccess: true),
            "resign" => RunActionAsync(() => _coordinator!.ResignAsync(GameId), closeOnSuccess: true),
            _ => Task.CompletedTask
        };
    }

    /// <summary>
    /// Returns at once if another action is running. On success, ApplyGame clears the progress text
    /// and redraws while _busy is still true, so the UpdateBusyState in finally restores
    /// interactivity. On failure, the exception message stays in FeedbackText.
    /// </summary>
    private async Task RunActionAsync(
        Func<Task<QuadaLio.Infrastructure.Games.GomokuGameInfo>> action,
        bool closeOnSuccess = false)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        FeedbackText.Text = QuadaLio.Localization.LocalizedText.T("处理中...");
        UpdateBusyState();

        try
        {
            ApplyGame(await action().ConfigureAwait(true));
            if (closeOnSuccess)
            {
                Close();
            }
        }
        catch (Exception ex)
        {
            FeedbackText.Text = ex.Message;
        }
        finally
        {
            _busy = false;
            UpdateBusyState();
        }
    }

    /// <summary>
    /// Recomputes button and board enabling from _busy and _game, so it must follow any change to
    /// either.
    /// </summary>
    private void UpdateBusyState()
    {
        PrimaryButton.IsEnabled = !_busy;
        SecondaryButton.IsEnabled = !_busy;
        BoardControl.IsInteractive = !_busy &&
            _game.IsPlaying &&
            string.Equals(_game.CurrentTurnUserId, _coordinator!.CurrentUserId, StringComparison.Ordinal);
        UpdateActionBarVisibility();
    }

    /// <summary>
    /// The bar stays visible with no buttons while FeedbackText holds a message, such as an error.
    /// </summary>
    private void UpdateActionBarVisibility()
    {
        ActionBar.IsVisible = PrimaryButton.IsVisible ||
                              SecondaryButton.IsVisible ||
                              !string.IsNullOrWhiteSpace(FeedbackText.Text);
    }

    /// <summary>
    /// Each terminal reason matches on either StatusCode or the Status string (case ignored),
    /// checked in draw, declined, cancelled, expired order. Anything else is read as a win, and a
    /// WinnerUserId that is not the current user shows the peer as winner.
    /// </summary>
    private static string ResolveFinishedTitle(
        QuadaLio.Infrastructure.Games.GomokuGameInfo game,
        string currentUserId)
    {
        if (game.StatusCode == 5 || string.Equals(game.Status, "draw", StringComparison.OrdinalIgnoreCase))
        {
            return QuadaLio.Localization.LocalizedText.T("本局和棋");
        }

        if (game.StatusCode == 6 || string.Equals(game.Status, "declined", StringComparison.OrdinalIgnoreCase))
        {
            return QuadaLio.Localization.LocalizedText.T("邀请已拒绝");
        }

        if (game.StatusCode == 7 || string.Equals(game.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return QuadaLio.Localization.LocalizedText.T("邀请已取消");
        }

        if (game.StatusCode == 8 || string.Equals(game.Status, "expired", StringComparison.OrdinalIgnoreCase))
        {
            return QuadaLio.Localization.LocalizedText.T("邀请已过期");
        }

        return !string.Equals(game.WinnerUserId, currentUserId, StringComparison.Ordinal)
            ? QuadaLio.Localization.LocalizedText.T("对方获胜")
            : QuadaLio.Localization.LocalizedText.T("你赢了");
    }

    /// <summary>
    /// Only codes 3 and 4 get a specific detail line; every other code, draws and invitation
    /// outcomes included, shows the generic finished text.
    /// </summary>
    private static string ResolveFinishedDetail(QuadaLio.Infrastructure.Games.GomokuGameInfo game)
    {
        return game.StatusCode switch
        {
            3 => QuadaLio.Localization.LocalizedText.T("黑棋五子连珠"),
            4 => QuadaLio.Localization.LocalizedText.T("白棋五子连珠"),
            _ => QuadaLio.Localization.LocalizedText.T("本局已结束"),
        };
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Resolved once, relative to the application's base directory, under an mp3 folder.
    /// </summary>
    private static readonly string StoneSoundPath = Path.Combine(
        AppContext.BaseDirectory, "mp3", "gomoku_stone.wav");
}

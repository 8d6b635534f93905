/*
 * Drives the red-packet viewer overlay. Opening a red-packet chat message resolves its packet id,
 * then either shows the claim records at once or fetches the packet detail and shows a cover with
 * an open button. Claiming plays a flip animation, calls the wallet service, then loads paged
 * claim records. All these async flows share one CancellationTokenSource, which each new open or
 * close cancels, and a set of locally claimed packet ids that overrides server flags and marks
 * matching chat messages. The computed display properties have no backing fields, so
 * RefreshRedPacketViewerState must be called after every change that feeds them. The file also
 * routes send failures to either a toast or a dialog.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using AnimatedImage.Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Infrastructure.Wallet;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Rotation in degrees, driven from 0 up to 360 by RunRedPacketOpenAnimationAsync and put back
    /// to 0 only after a claim that was not cancelled.
    /// </summary>
    public double RedPacketOpenButtonAngle
    {
        get => _redPacketOpenButtonAngle;
        private set => SetProperty(ref _redPacketOpenButtonAngle, value);
    }
    /// <summary>
    /// Horizontal scale used to fake a coin flip; during the animation it stays between 0.16 and 1.
    /// </summary>
    public double RedPacketOpenButtonScaleX
    {
        get => _redPacketOpenButtonScaleX;
        private set => SetProperty(ref _redPacketOpenButtonScaleX, value);
    }
    /// <summary>
    /// Both sender captions are built from this name, so each change to it raises change notices
    /// for both.
    /// </summary>
    public string RedPacketViewerSenderName
    {
        get => _redPacketViewerSenderName;
        private set
        {
            if (SetProperty(ref _redPacketViewerSenderName, value))
            {
                OnPropertyChanged(nameof(RedPacketCoverSenderText));
                OnPropertyChanged(nameof(RedPacketClaimsSenderText));
            }
        }
    }
    public string RedPacketViewerSenderAvatarUrl
    {
        get => _redPacketViewerSenderAvatarUrl;
        private set => SetProperty(ref _redPacketViewerSenderAvatarUrl, value);
    }
    public string RedPacketViewerSenderAvatarText
    {
        get => _redPacketViewerSenderAvatarText;
        private set => SetProperty(ref _redPacketViewerSenderAvatarText, value);
    }
    /// <summary>
    /// A null or whitespace value is replaced by DefaultRedPacketGreeting, so this property never
    /// holds a blank greeting.
    /// </summary>
    public string RedPacketViewerGreeting
    {
        get => _redPacketViewerGreeting;
        private set => SetProperty(ref _redPacketViewerGreeting, string.IsNullOrWhiteSpace(value) ? DefaultRedPacketGreeting : value);
    }
    public string RedPacketViewerStatusText
    {
        get => _redPacketViewerStatusText;
        private set
        {
            if (SetProperty(ref _redPacketViewerStatusText, value))
            {
                OnPropertyChanged(nameof(IsRedPacketViewerStatusVisible));
            }
        }
    }
    public bool IsRedPacketViewerStatusVisible => !string.IsNullOrWhiteSpace(RedPacketViewerStatusText);
    /// <summary>
    /// Covers both the detail/records load and a claim in flight; it gates the open and load-more
    /// commands.
    /// </summary>
    public bool IsRedPacketViewerBusy => IsRedPacketViewerLoading || IsRedPacketClaiming;
    public bool IsRedPacketClaimItemsVisible => RedPacketClaimItems.Count > 0;
    /// <summary>
    /// The empty-state text appears only on the records panel, after loading has finished, with no
    /// rows.
    /// </summary>
    public bool IsRedPacketClaimEmptyVisible => IsRedPacketClaimsVisible && !IsRedPacketViewerLoading && RedPacketClaimItems.Count == 0;
    /// <summary>
    /// The open button needs the cover on screen, no pending work and a resolved packet id.
    /// </summary>
    public bool CanOpenRedPacketClaim => IsRedPacketCoverVisible && !IsRedPacketViewerBusy && !string.IsNullOrWhiteSpace(_redPacketViewerPacketId);
    public bool CanLoadMoreRedPacketClaims => IsRedPacketClaimsVisible && !IsRedPacketViewerBusy && _redPacketClaimsHasMore;
    public string RedPacketCoverSenderText => FirstNonEmpty(RedPacketViewerSenderName, T("好友")) + T("发来的红包");
    public string RedPacketClaimsSenderText => FirstNonEmpty(RedPacketViewerSenderName, T("好友")) + T("发出的红包");
    /// <summary>
    /// Shows the view label when the detail says the packet is already claimed or is explicitly not
    /// claimable. With no detail, both comparisons are false, so the open label appears.
    /// </summary>
    public string RedPacketCoverOpenButtonText => _redPacketViewerDetail?.HasClaimed == true || _redPacketViewerDetail?.CanClaim == false ? T("看") : T("开");
    public string RedPacketClaimsAmountText => BuildRedPacketClaimsAmountText();
    public string RedPacketClaimsDepositText => BuildRedPacketClaimsDepositText();
    public string RedPacketClaimSummaryText => BuildRedPacketClaimSummaryText();
    public string RedPacketPacketTypeText => BuildRedPacketPacketTypeText();
    public bool IsRedPacketPacketTypeVisible => !string.IsNullOrWhiteSpace(RedPacketPacketTypeText);

    /// <summary>
    /// Entry point from a chat message. It resets all viewer state, then picks one of three paths:
    /// records for a locally claimed packet, records for the sender's own non-group packet, or the
    /// incoming path that fetches the detail before showing the cover.
    /// </summary>
    public void OpenRedPacketMessage(ChatMessageItemViewModel message)
    {
        if (message is null || !message.IsRedPacketMessage)
        {
            return;
        }

        // The message's own id is preferred; the raw JSON content is the fallback. An empty result
        // aborts with a toast.
        var packetId = ResolveRedPacketPacketId(message);
        if (string.IsNullOrWhiteSpace(packetId))
        {
            _showToast(T("红包信息不完整，暂时无法打开"));
            return;
        }

        // Cancelling the previous token makes any earlier load or claim skip its finally resets
        // and swallow its cancellation, so it cannot write into this viewer.
        _redPacketViewerCts?.Cancel();
        _redPacketViewerCts = new CancellationTokenSource();
        // A claim cancelled here leaves its flag and button transform as they are, so this viewer
        // takes them over and resets them.
        IsRedPacketClaiming = false;
        RedPacketOpenButtonAngle = 0;
        RedPacketOpenButtonScaleX = 1;
        // Chat type 2 counts as a group packet in IsGroupRedPacketMessage. For it, a minimal
        // history item with message type 8 and the raw content is handed to
        // RememberRedPacketStatusOverride.
        if (message.ChatType == 2)
        {
            RememberRedPacketStatusOverride(new HistoryMessageItem
            {
                MessageId = message.MessageId,
                MessageType = 8,
                ChatType = 2,
                RawContent = message.RawContent
            });
        }
        _redPacketViewerMessage = message;
        _redPacketViewerDetail = null;
        _redPacketViewerPacketId = packetId;
        _redPacketViewerIsMine = message.IsMine;
        // Paging restarts at page 1 with no further pages until a records page reports otherwise.
        _redPacketClaimsPage = 1;
        _redPacketClaimsHasMore = false;
        // Falls back from display name to user id, then to a generic self or friend label.
        RedPacketViewerSenderName = FirstNonEmpty(message.SenderName, message.SenderUserId, message.IsMine ? T("我") : T("好友"));
        RedPacketViewerSenderAvatarUrl = message.AvatarUrl;
        RedPacketViewerSenderAvatarText = FirstNonEmpty(message.AvatarText, BuildAvatarText(RedPacketViewerSenderName));
        RedPacketViewerGreeting = FirstNonEmpty(ResolveRedPacketGreeting(message), message.RedPacketGreeting, DefaultRedPacketGreeting);
        RedPacketViewerStatusText = string.Empty;
        // Rows from a previous packet are cleared before any await, so they never show under this
        // packet's header.
        RedPacketClaimItems.Clear();
        RefreshRedPacketViewerState();

        // A packet already claimed in this session skips the cover and goes straight to the
        // records, reloading the detail as well.
        if (IsRedPacketLocallyClaimed(packetId))
        {
            IsRedPacketCoverVisible = false;
            IsRedPacketClaimsVisible = true;
            _ = ShowRedPacketClaimsAsync(true, true, _redPacketViewerCts.Token);
            return;
        }

        // Only the sender's non-group packets skip the cover. The sender's own group packet falls
        // through to the incoming path like anyone else's.
        if (message.IsMine && !IsGroupRedPacketMessage(message))
        {
            IsRedPacketCoverVisible = false;
            IsRedPacketClaimsVisible = true;
            _ = ShowRedPacketClaimsAsync(true, true, _redPacketViewerCts.Token);
            return;
        }

        // Both panels stay hidden while the detail loads; IsRedPacketViewerLoading is set inside
        // OpenIncomingRedPacketAsync.
        IsRedPacketClaimsVisible = false;
        IsRedPacketCoverVisible = false;
        _ = OpenIncomingRedPacketAsync(_redPacketViewerCts.Token);
    }

    /// <summary>
    /// Closing is refused while a claim is in progress, so closing the overlay never cancels a
    /// claim request.
    /// </summary>
    public void CloseRedPacketViewer()
    {
        if (IsRedPacketClaiming)
        {
            return;
        }

        _redPacketViewerCts?.Cancel();
        _redPacketViewerCts = null;
        _redPacketViewerMessage = null;
        _redPacketViewerDetail = null;
        _redPacketViewerPacketId = string.Empty;
        _redPacketViewerIsMine = false;
        _redPacketClaimsHasMore = false;
        IsRedPacketCoverVisible = false;
        IsRedPacketClaimsVisible = false;
        IsRedPacketViewerLoading = false;
        RedPacketViewerStatusText = string.Empty;
        RedPacketClaimItems.Clear();
        RefreshRedPacketViewerState();
    }

    /// <summary>
    /// Fetches the detail, applies it on the UI thread, then shows either the records (if the
    /// packet is claimed by server flag or local memory) or the cover.
    /// </summary>
    private async Task OpenIncomingRedPacketAsync(CancellationToken cancellationToken)
    {
        IsRedPacketViewerLoading = true;
        RedPacketViewerStatusText = string.Empty;

        try
        {
            var detail = await _walletService.GetRedPacketDetailAsync(_session, _redPacketViewerPacketId, cancellationToken);
            await RunOnUiThreadAsync(() =>
            {
                ApplyRedPacketDetail(detail);
                RedPacketViewerStatusText = BuildRedPacketCoverStatusText(detail);
            });

            // Records are loaded without reloading the detail, because it was just applied.
            if (detail.HasClaimed || IsRedPacketLocallyClaimed(_redPacketViewerPacketId))
            {
                RememberRedPacketClaimed(_redPacketViewerPacketId);
                await ShowRedPacketClaimsAsync(false, true, cancellationToken);
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                IsRedPacketCoverVisible = true;
            });
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A TaskCanceledException not caused by this token also lands here. The cover is still
            // shown with the error text, so the open button stays available.
            await RunOnUiThreadAsync(() =>
            {
                RedPacketViewerStatusText = FormatRedPacketViewerError(exception, T("红包打开失败，请稍后重试"));
                IsRedPacketCoverVisible = true;
            });
        }
        finally
        {
            // When cancelled, the loading flag is left alone because the next viewer owns it.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsRedPacketViewerLoading = false;
            }
        }
    }

    /// <summary>
    /// Runs from the open button. Packets known to be claimed or unclaimable go to the records;
    /// otherwise it animates, claims, then shows the records.
    /// </summary>
    private async Task OpenRedPacketClaimAsync()
    {
        if (string.IsNullOrWhiteSpace(_redPacketViewerPacketId) || IsRedPacketViewerBusy)
        {
            return;
        }

        // After the viewer is closed the token is null, so the claim runs uncancellable.
        var cancellationToken = _redPacketViewerCts?.Token ?? CancellationToken.None;
        // The detail is reloaded here only when none is held.
        if (_redPacketViewerDetail?.HasClaimed == true || _redPacketViewerDetail?.CanClaim == false)
        {
            await ShowRedPacketClaimsAsync(_redPacketViewerDetail is null, true, cancellationToken);
            return;
        }

        IsRedPacketClaiming = true;
        RedPacketViewerStatusText = string.Empty;

        try
        {
            // The animation runs before the claim request, so the request starts only after every
            // frame has been shown.
            await RunRedPacketOpenAnimationAsync(cancellationToken);
            var claimItem = await _walletService.ClaimRedPacketAsync(_session, _redPacketViewerPacketId, cancellationToken);
            // The id echoed in the claim response is preferred; the viewer's id is the fallback
            // when the response has none.
            RememberRedPacketClaimed(FirstNonEmpty(claimItem.RedPacketId, _redPacketViewerPacketId));
            await ShowRedPacketClaimsAsync(true, true, cancellationToken);
            // Wallet data is refreshed only if it was loaded earlier in this session.
            if (_hasLoadedWallet)
            {
                LoadWalletAsync(false);
            }
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (global::QuadaLio.Infrastructure.Http.ApiRequestException exception) when (ShouldOpenClaimsAfterClaimFailure(exception.Message))
        {
            // The filter matches phrases in the server message. Only the already-claimed phrases
            // mark the packet as claimed locally; the others just switch to the records.
            if (IsAlreadyClaimedError(exception.Message))
            {
                RememberRedPacketClaimed(_redPacketViewerPacketId);
            }
            // ShowRedPacketClaimsAsync clears the status after a successful load, so this message
            // stays visible only if that load fails.
            RedPacketViewerStatusText = exception.Message;
            await ShowRedPacketClaimsAsync(true, true, cancellationToken);
        }
        catch (Exception exception)
        {
            // Other failures keep the cover on screen with the error text, so the user can press
            // open again.
            RedPacketViewerStatusText = FormatRedPacketViewerError(exception, T("领取红包失败，请稍后重试"));
        }
        finally
        {
            // After a cancelled claim, the claiming flag and the button transform are left as they
            // are, for the new viewer to reset. A reset here could race a viewer that has already
            // started.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsRedPacketClaiming = false;
                RedPacketOpenButtonAngle = 0;
                RedPacketOpenButtonScaleX = 1;
            }
        }
    }

    /// <summary>
    /// reloadDetail forces a detail fetch, which also happens whenever no detail is held. reset
    /// replaces the rows with page 1; otherwise the next page is appended.
    /// </summary>
    private async Task ShowRedPacketClaimsAsync(bool reloadDetail, bool reset, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_redPacketViewerPacketId))
        {
            return;
        }

        // The records panel is switched on before any await, so its loading state shows right
        // away.
        IsRedPacketCoverVisible = false;
        IsRedPacketClaimsVisible = true;
        IsRedPacketViewerLoading = true;

        try
        {
            RedPacketItem? detail = null;
            if (reloadDetail || _redPacketViewerDetail is null)
            {
                detail = await _walletService.GetRedPacketDetailAsync(_session, _redPacketViewerPacketId, cancellationToken);
            }

            // With reset the request is for page 1. Otherwise, if page 2 was the last page
            // applied, page 3 is requested.
            var page = reset ? 1 : _redPacketClaimsPage + 1;
            var pageResult = await _walletService.GetRedPacketClaimsPageAsync(_session, _redPacketViewerPacketId, page, RedPacketClaimPageSize, cancellationToken);
            // The detail and the page are applied in one UI-thread step, so header and rows update
            // together.
            await RunOnUiThreadAsync(() =>
            {
                if (detail is not null)
                {
                    ApplyRedPacketDetail(detail);
                }

                ApplyRedPacketClaimsPage(pageResult, reset);
                RedPacketViewerStatusText = string.Empty;
            });
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await RunOnUiThreadAsync(() =>
            {
                RedPacketViewerStatusText = FormatRedPacketViewerError(exception, T("红包领取记录加载失败，请稍后重试"));
            });
        }
        finally
        {
            // Skipped on cancellation for the same reason as in OpenIncomingRedPacketAsync.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsRedPacketViewerLoading = false;
            }
        }
    }

    private async Task LoadMoreRedPacketClaimsAsync()
    {
        if (!CanLoadMoreRedPacketClaims)
        {
            return;
        }

        var cancellationToken = _redPacketViewerCts?.Token ?? CancellationToken.None;
        // Appends the next page while keeping the current detail.
        await ShowRedPacketClaimsAsync(false, false, cancellationToken);
    }

    /// <summary>
    /// Merges a freshly fetched detail into viewer state. Local claim memory and the previous
    /// detail may override server fields before the detail is stored and the header texts are
    /// rebuilt.
    /// </summary>
    private void ApplyRedPacketDetail(RedPacketItem detail)
    {
        // Both policy calls receive the previous detail and the new one before anything else reads
        // the new detail.
        RedPacketStateUpdatePolicy.PreservePersonalDetail(_redPacketViewerDetail, detail);
        RedPacketStateUpdatePolicy.PreserveGlobalDetail(_redPacketViewerDetail, detail);
        // A packet claimed in this session is shown as claimed even if the server copy does not
        // say so yet.
        if (IsRedPacketLocallyClaimed(detail.Id))
        {
            detail.HasClaimed = true;
            detail.CanClaim = false;
        }
        ApplyKnownGroupRedPacketDetailState(detail);
        _redPacketViewerDetail = detail;
        // When the memo confirms this detail and holds a raw state for the packet, and the message
        // id passes Positive, that raw JSON is replayed as a group update notification. The
        // remaining amount comes from the detail. The call is not awaited.
        if (_redPacketStateMemo.ConfirmDetail(RedPacketMemoOwner, detail, Environment.TickCount64) &&
            _redPacketStateMemo.TryGetRaw(RedPacketMemoOwner, detail.Id, Environment.TickCount64, out var rawState) && rawState is not null &&
            RedPacketStateUpdatePolicy.Positive(detail.MessageId))
        {
            var payload = ParseJsonObject(rawState);
            if (payload is not null)
            {
                _ = ApplyGroupRedPacketStateAsync(new WalletRedPacketNotification
                {
                    EventName = "wallet.red_packet.message.updated", SceneType = 2,
                    PacketId = detail.Id, MessageId = detail.MessageId,
                    TargetId = detail.TargetId, ConversationId = detail.ConversationId,
                    StateVersion = payload["state_version"]?.GetValue<string>() ?? string.Empty,
                    Status = ReadJsonInt(payload, "status"), TotalCount = ReadJsonInt(payload, "total_count"),
                    RemainingCount = ReadJsonInt(payload, "remaining_count"),
                    RemainingAmount = detail.RemainingAmount
                });
            }
        }
        // Once ownership is true it stays true; it also becomes true when the detail's sender id
        // matches the session user.
        _redPacketViewerIsMine = _redPacketViewerIsMine || string.Equals(detail.SenderUserId, _session.UserId, StringComparison.Ordinal);
        if (detail.HasClaimed)
        {
            RememberRedPacketClaimed(FirstNonEmpty(detail.Id, _redPacketViewerPacketId));
        }
        // A name already shown is kept ahead of the bare sender id when the detail lacks a
        // nickname or username.
        RedPacketViewerSenderName = FirstNonEmpty(detail.Sender?.Nickname, detail.Sender?.Username, RedPacketViewerSenderName, detail.SenderUserId);
        // The avatar path is resolved against the session's API base URL, keeping the current one
        // if the detail has none.
        RedPacketViewerSenderAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(FirstNonEmpty(detail.Sender?.Avatar, RedPacketViewerSenderAvatarUrl), _session.ApiBaseUrl);
        RedPacketViewerSenderAvatarText = BuildAvatarText(RedPacketViewerSenderName);
        RedPacketViewerGreeting = FirstNonEmpty(detail.Greeting, RedPacketViewerGreeting, DefaultRedPacketGreeting);
        RefreshRedPacketViewerState();
    }

    /// <summary>
    /// Applies one records page. Any row marked as the user's own also records the packet as
    /// claimed locally.
    /// </summary>
    private void ApplyRedPacketClaimsPage(RedPacketClaimsPage page, bool reset)
    {
        if (reset)
        {
            RedPacketClaimItems.Clear();
            _redPacketClaimsPage = 1;
        }

        foreach (var claim in page.Claims)
        {
            var item = new RedPacketClaimItemViewModel(claim, _session.ApiBaseUrl);
            if (item.IsMine)
            {
                RememberRedPacketClaimed(FirstNonEmpty(claim.RedPacketId, _redPacketViewerPacketId));
            }
            RedPacketClaimItems.Add(item);
        }

        // The page number reported by the server is stored, at least 1, and drives the next
        // load-more request.
        _redPacketClaimsPage = Math.Max(1, page.PageInfo.Page);
        _redPacketClaimsHasMore = page.HasMore;
        RefreshRedPacketViewerState();
    }

    /// <summary>
    /// Runs a fixed number of frames about 16 ms apart. Progress goes from 1/frameCount to 1. The
    /// scale is |cos(progress·4π)|, giving four shrink-and-grow cycles, while the angle rises
    /// linearly. At progress 0.125 the cosine is 0, so the scale clamps to 0.16 at 45°; at 0.5 the
    /// scale is 1 at 180°.
    /// </summary>
    private async Task RunRedPacketOpenAnimationAsync(CancellationToken cancellationToken)
    {
        const int frameCount = MaxCachedConversationPages;
        RedPacketOpenButtonAngle = 0;
        RedPacketOpenButtonScaleX = 1;

        for (var index = 1; index <= frameCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var progress = index / (double)frameCount;
            var flip = Math.Abs(Math.Cos(progress * Math.PI * 4));
            RedPacketOpenButtonScaleX = Math.Clamp(flip, 0.16, 1);
            RedPacketOpenButtonAngle = progress * 360;
            await Task.Delay(16, cancellationToken);
        }

        // The angle is left at 360, which looks the same as 0, until the claim's finally resets
        // it.
        RedPacketOpenButtonScaleX = 1;
    }

    /// <summary>
    /// Amount header. It uses the detail's own claim amount when claimed and above zero, then the
    /// user's own row, then the total for the sender or the own amount for others. Text that cannot
    /// be parsed counts as 0.
    /// </summary>
    private string BuildRedPacketClaimsAmountText()
    {
        if (_redPacketViewerDetail is null)
        {
            return "¥0.00";
        }

        var detailMyAmount = ParseAmount(_redPacketViewerDetail.MyClaimAmount);
        var claimedLocally = IsRedPacketLocallyClaimed(_redPacketViewerPacketId);
        if ((_redPacketViewerDetail.HasClaimed || claimedLocally) && detailMyAmount > 0)
        {
            return FormatWalletCurrency(_redPacketViewerDetail.MyClaimAmount);
        }

        if (claimedLocally)
        {
            foreach (var item in RedPacketClaimItems)
            {
                if (item.IsMine)
                {
                    return item.AmountText;
                }
            }
        }

        return _redPacketViewerIsMine
            ? FormatWalletCurrency(_redPacketViewerDetail.TotalAmount)
            : FormatWalletCurrency(_redPacketViewerDetail.MyClaimAmount);
    }

    /// <summary>
    /// Once claimed, it shows the deposited text. Otherwise the sender sees a sent label and others
    /// see the server status text.
    /// </summary>
    private string BuildRedPacketClaimsDepositText()
    {
        if (_redPacketViewerDetail is null)
        {
            return T("红包详情");
        }

        if (_redPacketViewerDetail.HasClaimed || IsRedPacketLocallyClaimed(_redPacketViewerPacketId))
        {
            return T("已存入钱包");
        }

        return _redPacketViewerIsMine
            ? T("红包已发出")
            : FirstNonEmpty(_redPacketViewerDetail.StatusText, T("红包详情"));
    }

    /// <summary>
    /// Gives one of three summaries. A packet with a total that is not finished (status 3 or 4, or
    /// expired) and is either status 2 or fully claimed reports how long it took to empty. With no
    /// known total it gives a record count. Otherwise it shows claimed/total, for example 3/10 on
    /// an expired packet.
    /// </summary>
    private string BuildRedPacketClaimSummaryText()
    {
        var detail = _redPacketViewerDetail;
        // With no positive server total, the loaded row count is used as the total.
        var totalCount = detail?.TotalCount > 0 ? detail.TotalCount : Math.Max(RedPacketClaimItems.Count, 0);
        // Takes the larger of the server count and the loaded rows, so a server count that lags
        // the loaded list is never shown.
        var claimedCount = Math.Max(detail?.ClaimCount ?? 0, RedPacketClaimItems.Count);
        var isFinished = detail?.Status is 3 or 4 || detail?.IsExpired == true;
        if (totalCount > 0 && !isFinished && (detail?.Status == 2 || claimedCount >= totalCount))
        {
            return $"{totalCount}{T("个红包")}，{FormatRedPacketGrabDuration(CalculateRedPacketGrabSeconds(detail))}{T("被抢光")}";
        }

        if (totalCount <= 0)
        {
            return $"{claimedCount} {T("个领取记录")}";
        }

        return $"{T("已领取")} {Math.Clamp(claimedCount, 0, totalCount)}/{totalCount} {T("个")}";
    }

    /// <summary>
    /// Rounds up to whole seconds with a minimum of 1, or returns 0 when the creation time is
    /// unknown. A last claim 2.3 s after creation gives 3.
    /// </summary>
    private int CalculateRedPacketGrabSeconds(RedPacketItem? detail)
    {
        if (detail?.CreatedAt is null)
        {
            return 0;
        }

        // The end time is the latest loaded claim, then the detail's update time, then the current
        // time.
        var finishedAt = ResolveRedPacketFinishedAt(detail) ?? DateTimeOffset.Now;
        var elapsedSeconds = (int)Math.Ceiling(Math.Max(0, (finishedAt - detail.CreatedAt.Value).TotalSeconds));
        return elapsedSeconds > 0 ? elapsedSeconds : 1;
    }

    /// <summary>
    /// Only rows already loaded are scanned, so later pages cannot move this time until they are
    /// fetched.
    /// </summary>
    private DateTimeOffset? ResolveRedPacketFinishedAt(RedPacketItem detail)
    {
        DateTimeOffset? latestClaimTime = null;
        foreach (var item in RedPacketClaimItems)
        {
            if (item.CreatedAt is null)
            {
                continue;
            }

            if (latestClaimTime is null || item.CreatedAt.Value > latestClaimTime.Value)
            {
                latestClaimTime = item.CreatedAt.Value;
            }
        }

        return latestClaimTime ?? detail.UpdatedAt;
    }

    /// <summary>
    /// Clamps to at least 1 second, then divides by MomentAudiencePageSize twice, giving seconds,
    /// minutes with seconds, or hours with minutes. A whole number of minutes drops the seconds
    /// part.
    /// </summary>
    private static string FormatRedPacketGrabDuration(int seconds)
    {
        seconds = Math.Max(1, seconds);
        if (seconds < MomentAudiencePageSize)
        {
            return $"{seconds}{T("秒")}";
        }

        var totalMinutes = seconds / MomentAudiencePageSize;
        var restSeconds = seconds % MomentAudiencePageSize;
        if (totalMinutes < MomentAudiencePageSize)
        {
            return restSeconds > 0 ? $"{totalMinutes}{T("分")}{restSeconds}{T("秒")}" : $"{totalMinutes}{T("分钟")}";
        }

        var hours = totalMinutes / MomentAudiencePageSize;
        var restMinutes = totalMinutes % MomentAudiencePageSize;
        return $"{hours}{T("小时")}{restMinutes}{T("分")}";
    }

    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Number, so "1,234.50" reads as 1234.50.
    /// Null or unparseable text gives 0.
    /// </summary>
    private static decimal ParseAmount(string? value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;
    }

    /// <summary>
    /// The cover status is empty for a claimable packet. A claimed packet shows its amount only
    /// when that amount is above zero.
    /// </summary>
    private static string BuildRedPacketCoverStatusText(RedPacketItem detail)
    {
        if (detail.HasClaimed)
        {
            return ParseAmount(detail.MyClaimAmount) > 0
                ? $"{T("你已领取")} {FormatWalletCurrency(detail.MyClaimAmount)}"
                : T("你已领取过该红包");
        }

        return detail.CanClaim
            ? string.Empty
            : FirstNonEmpty(detail.StatusText, detail.IsExpired ? T("红包已过期") : T("红包暂不可领取"));
    }

    /// <summary>
    /// Ordinal substring checks on the server's error text decide which claim failures switch to
    /// the records panel.
    /// </summary>
    private static bool ShouldOpenClaimsAfterClaimFailure(string? message)
    {
        message ??= string.Empty;
        return message.Contains("已领取", StringComparison.Ordinal) ||
               message.Contains("领取过", StringComparison.Ordinal) ||
               message.Contains("已领完", StringComparison.Ordinal) ||
               message.Contains("已抢光", StringComparison.Ordinal) ||
               message.Contains("已过期", StringComparison.Ordinal) ||
               message.Contains("已结束", StringComparison.Ordinal);
    }

    private static bool IsAlreadyClaimedError(string? message)
    {
        message ??= string.Empty;
        return message.Contains("已领取", StringComparison.Ordinal) ||
               message.Contains("领取过", StringComparison.Ordinal);
    }

    /// <summary>
    /// A non-blank exception message is preferred; the fallback text is used only when the message
    /// is blank.
    /// </summary>
    private static string FormatRedPacketViewerError(Exception exception, string fallback)
    {
        return exception is global::QuadaLio.Infrastructure.Http.ApiRequestException apiRequestException &&
               !string.IsNullOrWhiteSpace(apiRequestException.Message)
            ? apiRequestException.Message
            : !string.IsNullOrWhiteSpace(exception.Message) ? exception.Message : fallback;
    }

    /// <summary>
    /// The normalized message id wins. Otherwise the raw JSON keys are tried in order: packet_id,
    /// red_packet_id, related_id, id.
    /// </summary>
    private static string ResolveRedPacketPacketId(ChatMessageItemViewModel message)
    {
        var messagePacketId = NormalizeRedPacketIdentifier(message.RedPacketId);
        if (!string.IsNullOrWhiteSpace(messagePacketId))
        {
            return messagePacketId;
        }

        if (!TryParseRedPacketRaw(message.RawContent, out var raw))
        {
            return string.Empty;
        }

        return NormalizeRedPacketIdentifier(FirstNonEmpty(
            ReadJsonString(raw, "packet_id"),
            ReadJsonString(raw, "red_packet_id"),
            ReadJsonString(raw, "related_id"),
            ReadJsonString(raw, "id")));
    }

    /// <summary>
    /// The greeting key takes precedence over remark; unparseable content gives an empty string.
    /// </summary>
    private static string ResolveRedPacketGreeting(ChatMessageItemViewModel message)
    {
        if (!TryParseRedPacketRaw(message.RawContent, out var raw))
        {
            return string.Empty;
        }

        return FirstNonEmpty(ReadJsonString(raw, "greeting"), ReadJsonString(raw, "remark"));
    }

    /// <summary>
    /// True for chat type 2, or when the raw JSON has scene_type 2.
    /// </summary>
    private static bool IsGroupRedPacketMessage(ChatMessageItemViewModel message)
    {
        if (message.ChatType == 2)
        {
            return true;
        }

        if (!TryParseRedPacketRaw(message.RawContent, out var raw))
        {
            return false;
        }

        return ReadJsonInt(raw, "scene_type") == 2;
    }

    /// <summary>
    /// The root is cloned because the document is disposed when the using block ends. A non-object
    /// root returns false, and malformed JSON also returns false.
    /// </summary>
    private static bool TryParseRedPacketRaw(string? rawContent, out JsonElement root)
    {
        root = default;
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(rawContent);
            root = document.RootElement.Clone();
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Raises change notices for every computed viewer property and re-queries both commands'
    /// CanExecute.
    /// </summary>
    private void RefreshRedPacketViewerState()
    {
        OnPropertyChanged(nameof(IsRedPacketViewerOverlayVisible));
        OnPropertyChanged(nameof(IsRedPacketViewerBusy));
        OnPropertyChanged(nameof(IsRedPacketClaimItemsVisible));
        OnPropertyChanged(nameof(IsRedPacketClaimEmptyVisible));
        OnPropertyChanged(nameof(CanOpenRedPacketClaim));
        OnPropertyChanged(nameof(CanLoadMoreRedPacketClaims));
        OnPropertyChanged(nameof(RedPacketCoverOpenButtonText));
        OnPropertyChanged(nameof(RedPacketClaimsAmountText));
        OnPropertyChanged(nameof(RedPacketClaimsDepositText));
        OnPropertyChanged(nameof(RedPacketClaimSummaryText));
        OnPropertyChanged(nameof(RedPacketPacketTypeText));
        OnPropertyChanged(nameof(IsRedPacketPacketTypeVisible));
        OpenRedPacketClaimCommand?.NotifyCanExecuteChanged();
        LoadMoreRedPacketClaimsCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Type 1 and type 2 get labels; any other value or a missing detail gives an empty string,
    /// which hides the label.
    /// </summary>
    private string BuildRedPacketPacketTypeText()
    {
        return _redPacketViewerDetail?.PacketType switch
        {
            1 => T("普通红包"),
            2 => T("拼手气红包"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Normalizes the id, adds it to the session's claimed set, and marks each loaded chat message
    /// with that id as claimed.
    /// </summary>
    private void RememberRedPacketClaimed(string? packetId)
    {
        packetId = NormalizeRedPacketIdentifier(packetId);
        if (string.IsNullOrWhiteSpace(packetId))
        {
            return;
        }

        _locallyClaimedRedPacketIds.Add(packetId);
        foreach (var item in Messages)
        {
            // The message's id is compared ordinally without normalizing it.
            if (item.IsRedPacketMessage && string.Equals(item.RedPacketId, packetId, StringComparison.Ordinal))
            {
                item.MarkRedPacketClaimed();
            }
        }
    }

    private bool IsRedPacketLocallyClaimed(string? packetId)
    {
        packetId = NormalizeRedPacketIdentifier(packetId);
        return !string.IsNullOrWhiteSpace(packetId) && _locallyClaimedRedPacketIds.Contains(packetId);
    }

    /// <summary>
    /// Business failures from ApiRequestException that match a keyword get a dialog on the UI
    /// thread; every other failure gets a toast.
    /// </summary>
    private void NotifySendFailure(Exception exception)
    {
        var message = FormatExceptionMessage(exception);
        if (!ShouldShowSendFailureDialog(exception, message))
        {
            _showToast(message);
            return;
        }

        _ = RunOnUiThreadAsync(() => ShowAlertDialog(
            T("发送失败"),
            NormalizeSendFailureMessage(message),
            T("我知道了")));
    }

    /// <summary>
    /// Messages with the listed speaking-limit or link-ban phrases stay as toasts even when they
    /// match a business keyword.
    /// </summary>
    private static bool ShouldShowSendFailureDialog(Exception exception, string message)
    {
        return IsExplicitSendBusinessFailure(exception, message) &&
               !message.Contains("最多发言", StringComparison.Ordinal) &&
               !message.Contains("发言频率限制", StringComparison.Ordinal) &&
               !message.Contains("本群已禁止发送链接", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only an ApiRequestException with a non-blank message can qualify; keywords match
    /// case-insensitively.
    /// </summary>
    private static bool IsExplicitSendBusinessFailure(Exception exception, string message)
    {
        if (string.IsNullOrWhiteSpace(message) || exception is not global::QuadaLio.Infrastructure.Http.ApiRequestException)
        {
            return false;
        }

        return ExplicitSendBusinessFailureKeywords.Any(keyword =>
            message.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank messages get a generic text, and long ones are cut: a 300-character message becomes
    /// its first 240 characters plus "...".
    /// </summary>
    private static string NormalizeSendFailureMessage(string message)
    {
        var normalized = string.IsNullOrWhiteSpace(message)
            ? T("消息发送失败，请稍后重试")
            : message.Trim();
        return normalized.Length <= 240 ? normalized : normalized[..240] + "...";
    }

}

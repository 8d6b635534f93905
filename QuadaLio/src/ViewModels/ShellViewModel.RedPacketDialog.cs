/*
 * Handles three chat-shell features: jumping to a quoted message, tracking the visible chat range
 * to build and confirm read reports, and a two-step red packet dialog (an amount form, then a
 * six-digit pay password). For read reporting, UpdateConversationReadViewport records what the
 * view shows and bumps an epoch when the owner, conversation or visibility changes.
 * CaptureVisibleReadReport turns that state into a snapshot, and ConfirmReadReport applies it only
 * while the epoch, load version and visibility still match. For red packets, the open command
 * resets all dialog fields and starts a balance load under _redPacketCts. The sixth password digit
 * triggers SendRedPacketAsync, which replaces that token, sends the packet and adds a local
 * history message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels
{
    public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
    {
        /// <summary>
        /// Takes an untyped command parameter and ignores anything that is not a chat message row.
        /// The async work runs fire-and-forget; its exceptions are caught inside
        /// OpenQuotedMessageAsync.
        /// </summary>
        public void OpenQuotedMessage(object parameter)
        {
            if (parameter is ChatMessageItemViewModel message)
            {
                _ = OpenQuotedMessageAsync(message);
            }
        }

        private async Task OpenQuotedMessageAsync(ChatMessageItemViewModel message)
        {
            // A null quote id becomes empty and is trimmed, so a missing or blank quote id ends
            // the method below without any work.
            var messageId = (message.QuoteMessageId ?? string.Empty).Trim();
            var conversation = SelectedConversation;
            if (conversation == null || string.IsNullOrWhiteSpace(messageId))
            {
                return;
            }

            try
            {
                // Fast path: when the quoted message is already loaded, the view is asked to
                // scroll to it. If that request reports false, the method falls through and loads
                // the message context instead.
                if (Messages.Any(item => string.Equals(item.MessageId, messageId, StringComparison.Ordinal)))
                {
                    var inMemoryTargetRequest = await RequestScrollMessageIntoViewAsync(messageId);
                    if (inMemoryTargetRequest)
                    {
                        return;
                    }
                }

                // The sequence hint is parsed from the quoting message's own ConversationSeq and
                // handed to the context loader along with the quoted id.
                var quotedSequence = ParseConversationSeq(message.ConversationSeq);

                await OpenMessageContextPreservingCurrentAsync(
                    conversation,
                    messageId,
                    "正在定位原消息...",
                    quotedSequence);
            }
            catch (Exception ex)
            {
                // On failure a toast is shown, and the view is told on the UI thread to show the
                // message list again.
                _showToast(FormatExceptionMessage(ex));
                await RunOnUiThreadAsync(() => ShowMessagesRequested?.Invoke(this, EventArgs.Empty));
            }
        }

        /// <summary>
        /// Resets the set of confirmed private read ids whenever the conversation key or load
        /// version changes, so ids confirmed in one conversation or load cannot suppress reports in
        /// another. Repeated calls with the same key and version keep the current set.
        /// </summary>
        private void EnsurePrivateReadConfirmationScope(string key, int version)
        {
            if (_privateReadConfirmationVersion == version
                && _privateReadConfirmationKey == key)
            {
                return;
            }

            _privateReadConfirmationVersion = version;
            _privateReadConfirmationKey = key;
            // The set and the queue are replaced together, because ConfirmReadReport relies on
            // them holding exactly the same ids.
            _confirmedPrivateReadIds = new HashSet<string>(StringComparer.Ordinal);
            _confirmedPrivateReadOrder = new Queue<string>();
        }

        /// <summary>
        /// Called by a chat view whenever its visible range changes. An inactive call is honoured
        /// only from the current owner, so a view that does not own the viewport cannot clear the
        /// active view's state.
        /// </summary>
        public void UpdateConversationReadViewport(
            object owner,
            ConversationItemViewModel conversation,
            bool active,
            long visibleSequence,
            IReadOnlyCollection<string> visibleIds,
            bool atBottom)
        {
            if (!active && !ReferenceEquals(_readViewportOwner, owner))
            {
                return;
            }

            // The incoming ids are copied into an ordinal set, so order and duplicates do not
            // count in the SetEquals comparison below.
            var nextIds = new HashSet<string>(visibleIds, StringComparer.Ordinal);
            // Returns early when nothing changed, so repeated scroll events neither clear unread
            // counts again nor queue another report.
            if (ReferenceEquals(_readViewportOwner, owner)
                && ReferenceEquals(_readViewportConversation, conversation)
                && _nativeChatReadVisible == active
                && _visibleReadSequence == visibleSequence
                && _readViewportAtBottom == atBottom
                && _visibleReadMessageIds.SetEquals(nextIds))
            {
                return;
            }

            // Computed before the fields are overwritten. Only a change of owner, conversation or
            // active flag counts as a new identity; a change of sequence or visible ids alone does
            // not.
            var identityChanged = !ReferenceEquals(_readViewportOwner, owner)
                || !ReferenceEquals(_readViewportConversation, conversation)
                || _nativeChatReadVisible != active;
            // Deactivation clears everything: no owner or conversation, sequence 0, an empty id
            // set and atBottom false.
            _readViewportOwner = active ? owner : null;
            _readViewportConversation = active ? conversation : null;
            _nativeChatReadVisible = active;
            // Negative sequences are clamped, so for example -5 is stored as 0, which capture then
            // treats as nothing to report.
            _visibleReadSequence = active ? Math.Max(0L, visibleSequence) : 0L;
            _visibleReadMessageIds = active ? nextIds : new HashSet<string>(StringComparer.Ordinal);
            _readViewportAtBottom = active && atBottom;
            if (identityChanged)
            {
                // Bumping the epoch invalidates snapshots taken for the previous identity, because
                // ConfirmReadReport compares the epoch. Any pending or in-flight report is dropped
                // and its token is cancelled.
                _readViewportEpoch++;
                _readReportPending = false;
                _readReportCts?.Cancel();
            }

            if (active && conversation != null)
            {
                // Each effective active update clears the local unread count and queues a read
                // report for the current conversation.
                ClearUnreadLocally(conversation);
                QueueReadReportForCurrentConversation();
            }
        }

        /// <summary>
        /// Builds a read report from the current viewport or returns null when there is nothing to
        /// report. It requires chat type 1 or 2, the current message load version and a visible
        /// native chat view for this conversation.
        /// </summary>
        private ReadReportSnapshot? CaptureVisibleReadReport(
            ConversationItemViewModel conversation,
            int version)
        {
            // This pattern is true exactly when ChatType is neither 1 nor 2.
            if ((conversation.ChatType is 1 or 2) is not true
                || version != _messageLoadVersion
                || !IsNativeConversationReadVisible(conversation))
            {
                return null;
            }

            var readSeq = _visibleReadSequence;
            // For chat type 2, while a group sync for this load is still behind, the reported
            // sequence is capped at what has been synced. Example: visible 120, AfterSequence 100,
            // ExpectedSequence 150 gives readSeq 100.
            if (conversation.ChatType == 2
                && _groupSyncVersion == version
                && _groupSyncProgress is { } progress
                && progress.ExpectedSequence > progress.AfterSequence)
            {
                readSeq = Math.Min(readSeq, progress.AfterSequence);
            }

            var key = GetConversationCacheKey(conversation);
            var isPrivate = conversation.ChatType == 1;
            var privateIds = Array.Empty<string>();
            // Non-private conversations are always reported by sequence, so isTail starts true for
            // them.
            var isTail = !isPrivate;
            if (isPrivate)
            {
                EnsurePrivateReadConfirmationScope(key, version);
                // A conversation with no earlier report reads as 0.
                _lastReportedReadSeqByConversation.TryGetValue(key, out var reportedReadSeq);
                // When the private viewport shows the conversation tail, the report is by sequence
                // and is skipped unless it advances. Example: last reported 40 and readSeq 40
                // gives null.
                isTail = IsVisibleConversationTail(conversation, readSeq);
                if (isTail)
                {
                    if (readSeq <= reportedReadSeq)
                    {
                        return null;
                    }
                }
                else
                {
                    // Away from the tail, the visible loaded messages and the last reported
                    // sequence go to CollectUnconfirmedReadMessageIds, and ids already confirmed
                    // are then removed. An empty result means nothing new to report.
                    privateIds = CollectUnconfirmedReadMessageIds(
                        Messages.Where(item => _visibleReadMessageIds.Contains(item.MessageId)),
                        reportedReadSeq)
                        .Where(id => !_confirmedPrivateReadIds.Contains(id))
                        .ToArray();
                    if (privateIds.Length == 0)
                    {
                        return null;
                    }
                }
            }
            else if (readSeq <= 0L)
            {
                // Chat type 2 needs a positive sequence to report.
                return null;
            }

            // The snapshot carries the current viewport epoch so a later confirmation can tell
            // whether the viewport has changed since capture.
            return new ReadReportSnapshot(
                key,
                conversation.ChatType,
                conversation.TargetId,
                privateIds,
                readSeq,
                _readViewportEpoch,
                isTail);
        }

        /// <summary>
        /// True only when readSeq reaches the conversation's LatestSeq, is at least the highest
        /// sequence among loaded message rows, and a visible row has exactly that sequence.
        /// Example: LatestSeq 50, readSeq 50 and highest loaded 50 with row 50 visible gives true;
        /// a loaded row at 52 makes it false.
        /// </summary>
        private bool IsVisibleConversationTail(ConversationItemViewModel conversation, long readSeq)
        {
            if (readSeq <= 0L || conversation.LatestSeq <= 0L || readSeq < conversation.LatestSeq)
            {
                return false;
            }

            var tailSeq = 0L;
            var visibleTail = false;
            foreach (var item in Messages)
            {
                // Rows that are not message rows, or whose MessageId is not a positive integer,
                // take no part in the tail check.
                if (!item.IsMessageRow || !long.TryParse(item.MessageId, out var messageId) || messageId <= 0L)
                {
                    continue;
                }

                var seq = ParseConversationSeq(item.ConversationSeq);
                tailSeq = Math.Max(tailSeq, seq);
                if (seq == readSeq && _visibleReadMessageIds.Contains(item.MessageId))
                {
                    visibleTail = true;
                }
            }

            return visibleTail && readSeq >= tailSeq;
        }

        /// <summary>
        /// Records the local effects of a read report, but only while the viewport epoch, load
        /// version and visibility still match the snapshot. A stale snapshot is ignored.
        /// </summary>
        private void ConfirmReadReport(
            ReadReportSnapshot snapshot,
            ConversationItemViewModel conversation,
            int version)
        {
            if (!CanUseReadViewport(conversation, version, snapshot.ViewportEpoch))
            {
                return;
            }

            // Id-based private reports add their ids to the confirmed set, so later captures skip
            // them.
            if (snapshot.ChatType == 1 && !snapshot.IsCumulative)
            {
                EnsurePrivateReadConfirmationScope(snapshot.ConversationKey, version);
                foreach (var id in snapshot.MessageIds)
                {
                    // Add returns false for an id that is already present, so the queue holds each
                    // id once and stays in step with the set.
                    if (_confirmedPrivateReadIds.Add(id))
                    {
                        _confirmedPrivateReadOrder.Enqueue(id);
                    }
                }

                // Bounds memory at 4096 ids by evicting the oldest first. For example, 4100
                // entries lose their 4 oldest ids.
                while (_confirmedPrivateReadOrder.Count > 4096)
                {
                    _confirmedPrivateReadIds.Remove(_confirmedPrivateReadOrder.Dequeue());
                }

                // Asks for a session list sync and sets the hint flag atomically, because other
                // threads may read or reset it.
                HintListSync("sessions");
                Interlocked.Exchange(ref _sessionListHint, 1);
                return;
            }

            if (snapshot.ReadSeq <= 0L)
            {
                return;
            }

            _lastReportedReadSeqByConversation.TryGetValue(snapshot.ConversationKey, out var previousSeq);
            // Keeps the highest sequence, so a late or smaller snapshot cannot lower it. Example:
            // stored 80 and snapshot 60 stays 80.
            _lastReportedReadSeqByConversation[snapshot.ConversationKey] = Math.Max(previousSeq, snapshot.ReadSeq);
            RememberListRead(snapshot.ConversationKey, snapshot.ReadSeq);
            HintListSync("sessions");
            Interlocked.Exchange(ref _sessionListHint, 1);
            ClearUnreadLocally(conversation);
        }

        /// <summary>
        /// All five conditions must hold: the viewport is active, disposal has not begun (read with
        /// Volatile for cross-thread visibility), the chat page is visible, and the conversation is
        /// both selected and the viewport's conversation.
        /// </summary>
        private bool IsNativeConversationReadVisible(ConversationItemViewModel conversation)
        {
            return _nativeChatReadVisible
                && Volatile.Read(ref _disposeStarted) == 0
                && IsChatWorkspacePageVisible
                && ReferenceEquals(SelectedConversation, conversation)
                && ReferenceEquals(_readViewportConversation, conversation);
        }

        /// <summary>
        /// Guards asynchronous read work against viewport changes, reloads and hidden views between
        /// capture and use.
        /// </summary>
        private bool CanUseReadViewport(
            ConversationItemViewModel conversation,
            int version,
            int epoch)
        {
            return epoch == _readViewportEpoch
                && version == _messageLoadVersion
                && IsNativeConversationReadVisible(conversation);
        }

        /// <summary>
        /// Command properties start as null! to satisfy nullable analysis; each reads as null until
        /// a command is assigned.
        /// </summary>
        public RelayCommand OpenPersonalRedPacketDialogCommand { get; private set; } = null!;
        public RelayCommand CloseRedPacketDialogCommand { get; private set; } = null!;
        public RelayCommand RedPacketNextStepCommand { get; private set; } = null!;
        public RelayCommand RedPacketBackToFormCommand { get; private set; } = null!;
        public RelayCommand RedPacketPayDigitCommand { get; private set; } = null!;
        public RelayCommand RedPacketPayDeleteCommand { get; private set; } = null!;
        public RelayCommand SelectRedPacketTypeCommand { get; private set; } = null!;
        public RelayCommand CloseRedPacketErrorCommand { get; private set; } = null!;

        public bool IsRedPacketDialogOpen
        {
            get => _isRedPacketDialogOpen;
            private set => SetProperty(ref _isRedPacketDialogOpen, value);
        }

        /// <summary>
        /// The form stays visible for the whole time the dialog is open, including during the pay
        /// step.
        /// </summary>
        public bool IsRedPacketFormStepVisible => IsRedPacketDialogOpen;

        public bool IsRedPacketPayStepVisible => IsRedPacketDialogOpen && _isRedPacketPayStep;

        public bool IsRedPacketErrorDialogOpen
        {
            get => _isRedPacketErrorDialogOpen;
            private set
            {
                // SetProperty returns true only when the value changes, so command states are
                // refreshed only on real changes.
                if (SetProperty(ref _isRedPacketErrorDialogOpen, value))
                {
                    RefreshRedPacketCommandState();
                }
            }
        }

        public bool IsRedPacketSubmitting
        {
            get => _isRedPacketSubmitting;
            private set
            {
                // The submitting flag drives keyboard availability, the submit caption and command
                // availability, so all three are raised here.
                if (SetProperty(ref _isRedPacketSubmitting, value))
                {
                    OnPropertyChanged(nameof(IsRedPacketKeyboardEnabled));
                    OnPropertyChanged(nameof(RedPacketSubmitText));
                    RefreshRedPacketCommandState();
                }
            }
        }

        public string RedPacketAmountText
        {
            get => _redPacketAmountText;
            set
            {
                // Input is normalized before it is stored, so the value read back can differ from
                // what the view wrote.
                var normalized = NormalizeRedPacketAmountInput(value);
                if (SetProperty(ref _redPacketAmountText, normalized))
                {
                    RefreshRedPacketCommandState();
                    OnPropertyChanged(nameof(RedPacketPreviewAmountText));
                }
            }
        }

        public string RedPacketCountText
        {
            get => _redPacketCountText;
            set
            {
                var normalized = NormalizeRedPacketCountInput(value);
                if (SetProperty(ref _redPacketCountText, normalized))
                {
                    RefreshRedPacketCommandState();
                    OnPropertyChanged(nameof(RedPacketCountSummaryText));
                }
            }
        }

        public string RedPacketGreetingText
        {
            get => _redPacketGreetingText;
            set
            {
                var normalized = NormalizeRedPacketGreetingInput(value);
                if (SetProperty(ref _redPacketGreetingText, normalized))
                {
                    OnPropertyChanged(nameof(RedPacketGreetingPreviewText));
                }
            }
        }

        public string RedPacketTargetName
        {
            get => _redPacketTargetName;
            private set
            {
                if (SetProperty(ref _redPacketTargetName, value))
                {
                    OnPropertyChanged(nameof(RedPacketTitleText));
                    OnPropertyChanged(nameof(RedPacketPayTargetText));
                }
            }
        }

        public string RedPacketTargetAvatarUrl
        {
            get => _redPacketTargetAvatarUrl;
            private set => SetProperty(ref _redPacketTargetAvatarUrl, value);
        }

        public string RedPacketTargetAvatarText
        {
            get => _redPacketTargetAvatarText;
            private set => SetProperty(ref _redPacketTargetAvatarText, value);
        }

        public string RedPacketBalanceText
        {
            get => _redPacketBalanceText;
            private set => SetProperty(ref _redPacketBalanceText, value);
        }

        public string RedPacketStatusText
        {
            get => _redPacketStatusText;
            private set => SetProperty(ref _redPacketStatusText, value);
        }

        public string RedPacketErrorMessage
        {
            get => _redPacketErrorMessage;
            private set => SetProperty(ref _redPacketErrorMessage, value);
        }

        /// <summary>
        /// Chat type 2 selects the group wording and the packet type choice throughout this dialog.
        /// </summary>
        public bool IsGroupRedPacket => _redPacketChatType == 2;

        /// <summary>
        /// The random-split option applies only to group packets with packet type 2; packet type 1
        /// is the normal option in both modes.
        /// </summary>
        public bool IsLuckyRedPacketSelected => IsGroupRedPacket && _redPacketPacketType == 2;

        public bool IsNormalRedPacketSelected => _redPacketPacketType == 1;

        public string RedPacketAmountLabel => IsGroupRedPacket ? T("红包总金额") : T("红包金额");

        public string RedPacketAmountUnitText => IsGroupRedPacket ? T("总额") : T("单个");

        public string RedPacketCountSummaryText =>
            IsGroupRedPacket
                ? $"{T("共")} {GetRedPacketCountOrDefault()} {T("份")}"
                : T("单个");

        public string RedPacketTypeDescription
        {
            get
            {
                if (!IsGroupRedPacket)
                {
                    return T("单个红包将发送给当前好友");
                }

                return _redPacketPacketType == 2
                    ? T("拼手气红包，群成员领取金额随机")
                    : T("普通红包，每份金额相同");
            }
        }

        public string RedPacketPayTargetText =>
            string.IsNullOrWhiteSpace(RedPacketTargetName)
                ? T("发红包")
                : IsGroupRedPacket ? T("发到") + " " + RedPacketTargetName : T("发给") + " " + RedPacketTargetName;

        public string RedPacketPrimaryButtonText => IsGroupRedPacket ? T("塞钱进群红包") : T("塞钱进红包");

        /// <summary>
        /// Uses the same lenient validation (true) as CanProceedRedPacket; the pay step and the
        /// send use the strict form (false).
        /// </summary>
        public string RedPacketPreviewAmountText =>
            TryGetValidatedRedPacketAmount(out var amount, true)
                ? FormatWalletCurrency(amount!)
                : "¥0.00";

        public string RedPacketTitleText =>
            string.IsNullOrWhiteSpace(RedPacketTargetName)
                ? T("发红包")
                : IsGroupRedPacket ? T("群红包") + " " + RedPacketTargetName : T("发红包") + " " + RedPacketTargetName;

        public string RedPacketGreetingPreviewText =>
            string.IsNullOrWhiteSpace(RedPacketGreetingText)
                ? DefaultRedPacketGreeting
                : RedPacketGreetingText.Trim();

        public bool CanProceedRedPacket =>
            IsRedPacketDialogOpen
            && !_isRedPacketPayStep
            && !IsRedPacketSubmitting
            && TryGetValidatedRedPacketAmount(out _, true);

        public bool IsRedPacketKeyboardEnabled =>
            IsRedPacketDialogOpen && _isRedPacketPayStep && !IsRedPacketSubmitting && !IsRedPacketErrorDialogOpen;

        public string RedPacketSubmitText => IsRedPacketSubmitting ? T("正在发送红包") : T("输入支付密码后自动发送");

        /// <summary>
        /// Six mask slots, one per password digit; slot n shows a dot once n digits are entered.
        /// For example, three digits fill slots 1 to 3.
        /// </summary>
        public string RedPacketPayMask1 => _redPacketPayPasswordInput.Length >= 1 ? "●" : string.Empty;

        public string RedPacketPayMask2 => _redPacketPayPasswordInput.Length >= 2 ? "●" : string.Empty;

        public string RedPacketPayMask3 => _redPacketPayPasswordInput.Length >= 3 ? "●" : string.Empty;

        public string RedPacketPayMask4 => _redPacketPayPasswordInput.Length >= 4 ? "●" : string.Empty;

        public string RedPacketPayMask5 => _redPacketPayPasswordInput.Length >= 5 ? "●" : string.Empty;

        public string RedPacketPayMask6 => _redPacketPayPasswordInput.Length >= 6 ? "●" : string.Empty;

        /// <summary>
        /// Checks, in order, that a conversation is selected, that it has chat type 1 or 2 and a
        /// target id, and that sending is allowed in it. Only then does it reset the dialog and
        /// cancel any earlier red packet operation.
        /// </summary>
        private void OpenPersonalRedPacketDialog()
        {
            if (SelectedConversation is not { } conversation)
            {
                _showToast(T("选择一个会话后再发送红包"));
                return;
            }

            if (conversation.ChatType is not (1 or 2) || string.IsNullOrWhiteSpace(conversation.TargetId))
            {
                _showToast(T("当前会话不支持发送红包"));
                return;
            }

            if (!EnsureCanSendInCurrentConversation(conversation))
            {
                return;
            }

            _redPacketCts?.Cancel();
            _redPacketCts = new CancellationTokenSource();
            _redPacketChatType = conversation.ChatType;
            // Group chats default to packet type 2 and private chats to 1.
            _redPacketPacketType = conversation.ChatType == 2 ? 2 : 1;
            _redPacketTargetId = conversation.TargetId;
            RedPacketTargetName = FirstNonEmpty(conversation.Name, conversation.TargetId);
            RedPacketTargetAvatarUrl = conversation.AvatarUrl;
            RedPacketTargetAvatarText = FirstNonEmpty(conversation.AvatarText, BuildAvatarText(RedPacketTargetName));
            RedPacketAmountText = string.Empty;
            RedPacketCountText = "1";
            RedPacketGreetingText = DefaultRedPacketGreeting;
            _redPacketPayPasswordInput = string.Empty;
            _isRedPacketPayStep = false;
            // A pay password is assumed to exist until the balance overview says otherwise, so the
            // next step is not blocked while the overview loads.
            _redPacketHasPayPassword = true;
            RedPacketBalanceText = T("正在同步余额");
            RedPacketStatusText = conversation.ChatType == 2 ? T("群红包将发送到当前群聊") : T("单个红包将发送给当前好友");
            RedPacketErrorMessage = string.Empty;
            IsRedPacketErrorDialogOpen = false;
            IsRedPacketSubmitting = false;
            IsRedPacketDialogOpen = true;
            RefreshRedPacketState();
            // The balance load runs fire-and-forget under the new token, so closing or reopening
            // the dialog cancels it.
            _ = LoadRedPacketWalletOverviewAsync(_redPacketCts.Token);
        }

        private void SelectRedPacketType(object? parameter)
        {
            if (!IsGroupRedPacket || IsRedPacketSubmitting)
            {
                return;
            }

            // Case-insensitive "normal" selects type 1; any other parameter, including null,
            // selects type 2.
            var packetType = string.Equals(parameter?.ToString(), "normal", StringComparison.OrdinalIgnoreCase)
                ? 1
                : 2;
            if (_redPacketPacketType == packetType)
            {
                return;
            }

            _redPacketPacketType = packetType;
            RefreshRedPacketState();
        }

        public void CloseRedPacketDialog()
        {
            // Closing is ignored while a send is in progress, so the send's result handling still
            // finds the dialog open.
            if (IsRedPacketSubmitting)
            {
                return;
            }

            // Cancels the pending balance load before the dialog state is reset.
            _redPacketCts?.Cancel();
            IsRedPacketDialogOpen = false;
            IsRedPacketErrorDialogOpen = false;
            ResetRedPacketDialogState();
        }

        private void CloseRedPacketErrorDialog()
        {
            if (IsRedPacketSubmitting)
            {
                return;
            }

            IsRedPacketErrorDialogOpen = false;
            RedPacketErrorMessage = string.Empty;
            RefreshRedPacketState();
        }

        /// <summary>
        /// Cancellation through this token ends the load silently. Any other failure replaces the
        /// balance line with a fallback text, and the pay-password flag keeps its earlier value.
        /// </summary>
        private async Task LoadRedPacketWalletOverviewAsync(CancellationToken cancellationToken)
        {
            try
            {
                var overview = await _walletService.GetOverviewAsync(_session, cancellationToken);
                // Dialog properties are changed on the UI thread because the overview call may
                // finish on another thread.
                await RunOnUiThreadAsync(() =>
                {
                    _redPacketHasPayPassword = overview.HasPayPassword;
                    RedPacketBalanceText = T("可用余额") + " " + FormatWalletCurrency(overview.Balance);
                    if (!overview.HasPayPassword)
                    {
                        RedPacketStatusText = T("请先到钱包设置支付密码");
                    }
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch
            {
                await RunOnUiThreadAsync(() => RedPacketBalanceText = T("余额以服务端校验为准"));
            }
        }

        /// <summary>
        /// Uses strict amount validation. On failure it only refreshes state so the form can show
        /// the problem, and it stays on the form.
        /// </summary>
        private void ShowRedPacketPayStep()
        {
            if (!TryGetValidatedRedPacketAmount(out _, false))
            {
                RefreshRedPacketState();
                return;
            }

            if (!_redPacketHasPayPassword)
            {
                _showToast(T("请先到钱包设置支付密码"));
                return;
            }

            // Stale digits are cleared so each pay step starts with an empty mask.
            _redPacketPayPasswordInput = string.Empty;
            _isRedPacketPayStep = true;
            IsRedPacketErrorDialogOpen = false;
            RedPacketErrorMessage = string.Empty;
            RedPacketStatusText = T("请输入 6 位数字支付密码");
            RefreshRedPacketState();
        }

        private void BackToRedPacketFormStep()
        {
            if (IsRedPacketSubmitting)
            {
                return;
            }

            _redPacketPayPasswordInput = string.Empty;
            _isRedPacketPayStep = false;
            IsRedPacketErrorDialogOpen = false;
            RedPacketErrorMessage = string.Empty;
            RedPacketStatusText = IsGroupRedPacket ? T("群红包将发送到当前群聊") : T("单个红包将发送给当前好友");
            RefreshRedPacketState();
        }

        /// <summary>
        /// Cancelling password entry goes back to the form and follows the same rules, so it is
        /// ignored while submitting.
        /// </summary>
        internal void CancelRedPacketPaymentPassword()
        {
            BackToRedPacketFormStep();
        }

        /// <summary>
        /// Accepts only exactly six ASCII digits; for example "12a456" or "12345" returns a
        /// completed task and nothing else happens. The stored input keeps the masks in step with
        /// the password being sent.
        /// </summary>
        internal Task SubmitRedPacketPaymentPasswordAsync(string payPassword)
        {
            if (payPassword.Length != 6 || payPassword.Any(character => character < '0' || character > '9'))
            {
                return Task.CompletedTask;
            }

            _redPacketPayPasswordInput = payPassword;
            return SendRedPacketAsync(payPassword);
        }

        private void HandleRedPacketPayDigit(object? parameter)
        {
            // Digits are accepted only while the keyboard is enabled and fewer than six digits are
            // present.
            if (!IsRedPacketKeyboardEnabled || parameter == null || _redPacketPayPasswordInput.Length >= 6)
            {
                return;
            }

            var digit = parameter.ToString();
            // The parameter must be a single character from 0 to 9; anything else is ignored.
            if (digit?.Length != 1 || digit[0] < '0' || digit[0] > '9')
            {
                return;
            }

            _redPacketPayPasswordInput += digit;
            RefreshRedPacketState();
            // The sixth digit submits automatically, fire-and-forget; SendRedPacketAsync handles
            // its own errors.
            if (_redPacketPayPasswordInput.Length == 6)
            {
                _ = SendRedPacketAsync(_redPacketPayPasswordInput);
            }
        }

        private void DeleteRedPacketPayDigit()
        {
            if (!IsRedPacketKeyboardEnabled || string.IsNullOrEmpty(_redPacketPayPasswordInput))
            {
                return;
            }

            // The range operator drops the last character; the empty case has already returned
            // above.
            _redPacketPayPasswordInput = _redPacketPayPasswordInput[..^1];
            RefreshRedPacketState();
        }

        /// <summary>
        /// Rechecks dialog, step and submitting state, because both the keypad and
        /// SubmitRedPacketPaymentPasswordAsync call it.
        /// </summary>
        private async Task SendRedPacketAsync(string payPassword)
        {
            if (!IsRedPacketDialogOpen || !_isRedPacketPayStep || IsRedPacketSubmitting)
            {
                return;
            }

            // Amount and count are validated strictly again; if either fails, the dialog returns
            // to the form instead of sending.
            if (!TryGetValidatedRedPacketAmount(out var amount, false)
                || !TryGetValidatedRedPacketCount(out var totalCount, false))
            {
                _isRedPacketPayStep = false;
                RefreshRedPacketState();
                return;
            }

            var conversation = SelectedConversation;
            // The selected conversation must still match the type and target captured when the
            // dialog opened; otherwise the dialog closes instead of sending to another chat.
            if (conversation == null
                || conversation.ChatType != _redPacketChatType
                || !string.Equals(conversation.TargetId, _redPacketTargetId, StringComparison.Ordinal))
            {
                _showToast(T("当前会话已变化，请重新发送红包"));
                CloseRedPacketDialog();
                return;
            }

            // A fresh token replaces the old one, and cancelling the old one stops any balance
            // load still running.
            _redPacketCts?.Cancel();
            _redPacketCts = new CancellationTokenSource();
            var cancellationToken = _redPacketCts.Token;
            IsRedPacketSubmitting = true;
            RedPacketStatusText = T("正在发送红包");
            try
            {
                // Each attempt gets a new ClientRequestId. ExpireSeconds 86400 is 24 hours, and a
                // blank greeting falls back to the default through RedPacketGreetingPreviewText.
                var request = new RedPacketSendRequest
                {
                    PacketType = ResolveRedPacketPacketType(),
                    SceneType = _redPacketChatType,
                    TargetId = conversation.TargetId,
                    TotalAmount = amount!,
                    TotalCount = totalCount,
                    PayPassword = payPassword,
                    Greeting = RedPacketGreetingPreviewText,
                    ExpireSeconds = 86400L,
                    ClientRequestId = $"pc_rp_{Guid.NewGuid():N}"
                };
                var packet = await _walletService.SendRedPacketAsync(_session, request, cancellationToken);
                var historyMessage = EnsureGroupMessageRoleBadgeData(
                    BuildRedPacketHistoryMessage(conversation, packet, amount!, totalCount),
                    conversation);
                // A local message row is built and its cursor persisted only when the returned
                // message id passes HasValidRedPacketIdentifier.
                var shouldRenderLocalMessage = HasValidRedPacketIdentifier(historyMessage.MessageId);
                var viewModel = shouldRenderLocalMessage
                    ? await BuildMessageViewModelAsync(historyMessage, _session.UserId)
                    : null;
                await RunOnUiThreadAsync(() =>
                {
                    // If the dialog has already closed, the success UI updates are skipped,
                    // including the conversation preview.
                    if (!IsRedPacketDialogOpen)
                    {
                        return;
                    }

                    IsRedPacketDialogOpen = false;
                    ResetRedPacketDialogState();
                    UpdateConversationPreview(historyMessage, true);
                    if (IsChatWorkspacePageVisible && ReferenceEquals(SelectedConversation, conversation))
                    {
                        // When there is no view model, or RememberMessage returns false, the
                        // method falls back to syncing the current conversation from the server.
                        if (viewModel != null && RememberMessage(historyMessage))
                        {
                            RemoveHistoryEndTip();
                            viewModel.MarkOutgoingEntrance();
                            Messages.Add(viewModel);
                            MessageStatusText = string.Empty;
                            RefreshMessageState();
                            ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
                        }
                        else
                        {
                            _ = SyncCurrentConversationMessagesSafelyAsync(conversation, _messageLoadVersion, CancellationToken.None);
                        }
                    }
                });
                if (shouldRenderLocalMessage)
                {
                    // The cursor is persisted even when the conversation is no longer on screen.
                    _ = PersistMessageCursorAsync(historyMessage, CancellationToken.None);
                }

                // The wallet view reloads only if it has been loaded before.
                if (_hasLoadedWallet)
                {
                    _ = LoadWalletAsync(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (ApiRequestException ex)
            {
                // API failures keep the dialog on the pay step, clear the entered digits and show
                // the server's message, or a default text when that message is blank.
                await RunOnUiThreadAsync(() =>
                {
                    _redPacketPayPasswordInput = string.Empty;
                    RedPacketStatusText = T("支付密码错误或发送失败，请重试");
                    RedPacketErrorMessage = string.IsNullOrWhiteSpace(ex.Message) ? T("红包发送失败，请稍后重试") : ex.Message;
                    IsRedPacketErrorDialogOpen = true;
                    RefreshRedPacketState();
                });
            }
            catch (Exception ex)
            {
                await RunOnUiThreadAsync(() =>
                {
                    _redPacketPayPasswordInput = string.Empty;
                    RedPacketStatusText = T("发送失败，请重试");
                    RedPacketErrorMessage = string.IsNullOrWhiteSpace(ex.Message) ? T("红包发送失败，请稍后重试") : ex.Message;
                    IsRedPacketErrorDialogOpen = true;
                    RefreshRedPacketState();
                });
            }
            finally
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    IsRedPacketSubmitting = false;
                }
            }
        }

        /// <summary>
        /// Builds the local history message for a sent packet, falling back to request or
        /// conversation values wherever the server response leaves a field empty, zero or negative.
        /// </summary>
        private HistoryMessageItem BuildRedPacketHistoryMessage(
            ConversationItemViewModel conversation,
            RedPacketItem packet,
            string amount,
            int requestedCount)
        {
            // ToLocalTime does not change the Unix seconds value. When CreatedAt is missing, the
            // current time is used.
            var sendTimestamp = packet.CreatedAt?.ToLocalTime().ToUnixTimeSeconds() ?? DateTimeOffset.Now.ToUnixTimeSeconds();
            // For example, when the normalized Id is empty, PacketNo becomes the packet id.
            var packetId = FirstNonEmpty(NormalizeRedPacketIdentifier(packet.Id), packet.PacketNo);
            var sceneType = packet.SceneType > 0 ? packet.SceneType : conversation.ChatType;
            var packetType = packet.PacketType > 0 ? packet.PacketType : ResolveRedPacketPacketType();
            // A missing total count falls back to the requested count, at least 1; for example,
            // server 0 and requested 5 gives 5.
            var totalCount = packet.TotalCount > 0 ? packet.TotalCount : Math.Max(1, requestedCount);
            // A negative remaining count is treated as none claimed, so it equals the total.
            var remainingCount = packet.RemainingCount >= 0 ? packet.RemainingCount : totalCount;
            var status = packet.Status > 0 ? packet.Status : 1;
            var conversationId = FirstNonEmpty(NormalizeRedPacketIdentifier(packet.ConversationId), conversation.ConversationId);
            // The payload keys are written in snake_case, so packetId becomes packet_id and
            // chatType becomes chat_type.
            var payload = JsonSerializer.Serialize(new
            {
                packetId,
                packetType,
                chatType = sceneType,
                targetId = conversation.TargetId,
                conversationId,
                totalCount,
                remainingCount,
                greeting = RedPacketGreetingPreviewText,
                status,
                expireAt = packet.ExpireAt,
                senderId = _session.UserId
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            // The message is marked as sent by the current user and unread. Its conversation
            // sequence is left empty.
            return new HistoryMessageItem
            {
                MessageId = NormalizeRedPacketIdentifier(packet.MessageId),
                ConversationId = conversationId,
                ConversationSeq = string.Empty,
                ChatType = conversation.ChatType,
                ToId = conversation.TargetId,
                MessageType = 8,
                FromUserId = _session.UserId,
                FromNickname = FirstNonEmpty(_session.DisplayName, _session.Username, T("我")),
                FromAvatarUrl = _session.AvatarUrl,
                FromRole = conversation.ChatType == 2 ? ResolveCurrentUserMessageGroupRole() : 0,
                FromRoleLabel = conversation.ChatType == 2
                    ? ResolveCurrentUserMessageGroupRoleLabel(ResolveCurrentUserMessageGroupRole())
                    : string.Empty,
                ContentText = FirstNonEmpty(RedPacketGreetingPreviewText, T("[红包]")),
                RawContent = payload,
                ApiBaseUrl = _session.ApiBaseUrl,
                SendTimeText = TimeLabelFormatter.FormatChatTime(sendTimestamp),
                SendTimestamp = sendTimestamp,
                IsRead = false
            };
        }
    }
}

/*
 * Loads the open conversation's pinned messages newest pin first, and the bar's three properties
 * are derived from that list and a current index that is raised together. With more than one pin,
 * a DispatcherTimer advances the index every five seconds. Opening a pin sets
 * _isOpeningPinnedMessage, which pauses the rotation and blocks a second open. The opener tries to
 * scroll a loaded message into view first and falls back to loading the history around it.
 */
using Avalonia.Threading;
using QuadaLio.Infrastructure.Messages;

namespace QuadaLio.ViewModels;

/// <summary>
/// The open conversation's pinned messages: loaded with the conversation, rotated one at a time
/// in the pinned bar, and opened by jumping to the message.
/// </summary>
public sealed partial class ShellViewModel
{
    private static readonly TimeSpan PinnedMessageRotationInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The timer is created once and reused; _isPinnedMessageTimerHooked records whether the Tick
    /// handler is attached, so start and stop never subscribe or unsubscribe twice.
    /// </summary>
    private DispatcherTimer? _pinnedMessageTimer;

    public bool HasPinnedMessages => _pinnedMessages.Count > 0;

    /// <summary>
    /// The index is clamped so that a stale value cannot throw; for example, index 5 with 3 pins
    /// shows the third pin.
    /// </summary>
    public string CurrentPinnedMessageText => _pinnedMessages.Count == 0
        ? string.Empty
        : _pinnedMessages[Math.Clamp(_currentPinnedMessageIndex, 0, _pinnedMessages.Count - 1)].PreviewText;

    /// <summary>
    /// For example, index 1 with 3 pins gives "2/3"; a single pin shows no counter.
    /// </summary>
    public string PinnedMessageCountText => _pinnedMessages.Count > 1
        ? $"{Math.Clamp(_currentPinnedMessageIndex, 0, _pinnedMessages.Count - 1) + 1}/{_pinnedMessages.Count}"
        : string.Empty;

    /// <summary>
    /// This is an async void method, so it catches its own exceptions and no caller can await it.
    /// </summary>
    private async void LoadPinnedMessagesAsync(ConversationItemViewModel? conversation)
    {
        if (conversation is null || conversation.ChatType is not (1 or 2))
        {
            return;
        }

        try
        {
            var items = await _messageService.GetPinnedMessagesAsync(_session, conversation.ChatType, conversation.TargetId, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                // A result that arrives after the user has switched chats is dropped, so one
                // conversation's pins never show in another.
                if (!ReferenceEquals(SelectedConversation, conversation))
                {
                    return;
                }

                _pinnedMessages.Clear();
                _pinnedMessages.AddRange(items.Select(item => new PinnedMessageItemViewModel(item)).OrderByDescending(item => item.PinnedAt));
                _currentPinnedMessageIndex = 0;
                RaisePinnedMessagesChanged();
                // If a carousel is already hooked, this call returns early, so repeated loads do
                // not stack Tick handlers.
                StartPinnedMessageCarousel();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            QuadaLio.Shared.AppDebugLog.Exception("pinned-messages", exception);
        }
    }

    private void RefreshPinnedMessagesForCurrentConversation()
    {
        LoadPinnedMessagesAsync(SelectedConversation);
    }

    private void ResetPinnedMessages()
    {
        StopPinnedMessageCarousel();
        _pinnedMessages.Clear();
        _currentPinnedMessageIndex = 0;
        _isOpeningPinnedMessage = false;
        RaisePinnedMessagesChanged();
    }

    private void RemovePinnedMessageByMessageId(string? messageId)
    {
        if (string.IsNullOrWhiteSpace(messageId)
            || _pinnedMessages.RemoveAll(item => string.Equals(item.MessageId, messageId, StringComparison.Ordinal)) == 0)
        {
            return;
        }

        // If the removal leaves the index past the end, it goes back to the first pin; for
        // example, removing the pin shown as 3/3 shows 1/2.
        if (_currentPinnedMessageIndex >= _pinnedMessages.Count)
        {
            _currentPinnedMessageIndex = 0;
        }

        if (_pinnedMessages.Count <= 1)
        {
            StopPinnedMessageCarousel();
        }

        RaisePinnedMessagesChanged();
    }

    private void StartPinnedMessageCarousel()
    {
        if (_pinnedMessages.Count <= 1 || _isPinnedMessageTimerHooked)
        {
            return;
        }

        _pinnedMessageTimer ??= new DispatcherTimer { Interval = PinnedMessageRotationInterval };
        _pinnedMessageTimer.Tick += OnPinnedMessageTimerTick;
        _isPinnedMessageTimerHooked = true;
        _pinnedMessageTimer.Start();
    }

    private void StopPinnedMessageCarousel()
    {
        if (_pinnedMessageTimer is null || !_isPinnedMessageTimerHooked)
        {
            return;
        }

        _pinnedMessageTimer.Stop();
        _pinnedMessageTimer.Tick -= OnPinnedMessageTimerTick;
        _isPinnedMessageTimerHooked = false;
    }

    private void OnPinnedMessageTimerTick(object? sender, EventArgs e)
    {
        // The rotation pauses while a pin is being opened, so the target does not change during
        // the jump.
        if (_pinnedMessages.Count <= 1 || _isOpeningPinnedMessage)
        {
            return;
        }

        // The index wraps around, so with 3 pins it moves from index 2 to (2+1) % 3 = 0.
        _currentPinnedMessageIndex = (_currentPinnedMessageIndex + 1) % _pinnedMessages.Count;
        RaisePinnedMessagesChanged();
    }

    private void RaisePinnedMessagesChanged()
    {
        OnPropertyChanged(nameof(HasPinnedMessages));
        OnPropertyChanged(nameof(CurrentPinnedMessageText));
        OnPropertyChanged(nameof(PinnedMessageCountText));
    }

    /// <summary>
    /// Jumps to the pinned message shown in the bar: a scroll when it is loaded, otherwise the
    /// history around it is opened.
    /// </summary>
    public async Task OpenCurrentPinnedMessageAsync()
    {
        var conversation = SelectedConversation;
        if (conversation is null || _pinnedMessages.Count == 0 || _isOpeningPinnedMessage)
        {
            return;
        }

        var pinned = _pinnedMessages[Math.Clamp(_currentPinnedMessageIndex, 0, _pinnedMessages.Count - 1)];
        // The flag is set before the first await, so concurrent opens and timer ticks are blocked
        // until the finally block clears it.
        _isOpeningPinnedMessage = true;
        try
        {
            // A scroll is tried only when the message is in the loaded list; if the view reports
            // failure, the code falls through to the context load.
            if (Messages.Any(item => string.Equals(item.MessageId, pinned.MessageId, StringComparison.Ordinal))
                && await RequestScrollMessageIntoViewAsync(pinned.MessageId))
            {
                return;
            }

            // The fallback opens the history around the pinned message's sequence while keeping
            // the current view.
            await OpenMessageContextPreservingCurrentAsync(
                conversation,
                pinned.MessageId,
                "正在定位置顶消息...",
                ParseConversationSeq(pinned.ConversationSeq));
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            _isOpeningPinnedMessage = false;
        }
    }

    /// <summary>
    /// Asks the chat view to bring the message into view; true when the view found and showed it.
    /// </summary>
    private async Task<bool> RequestScrollMessageIntoViewAsync(string messageId)
    {
        var handler = ScrollMessageIntoViewRequested;
        if (handler is null || string.IsNullOrWhiteSpace(messageId))
        {
            return false;
        }

        var args = new MessageScrollTargetEventArgs(messageId);
        await RunOnUiThreadAsync(() => handler(this, args));
        // The method waits up to three seconds for the view to answer; a timeout returns false, so
        // the caller falls back to the context load.
        var finished = await Task.WhenAny(args.Completion, Task.Delay(TimeSpan.FromSeconds(3)));
        return finished == args.Completion && args.Completion.Result;
    }
}

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia.Threading;

namespace QuadaLio.ViewModels;

/// <summary>
/// Small pieces of shell state: the top bar's account text, the scroll-to-end command, the
/// rendered message keys, and the support-debug count of chat records.
/// </summary>
public sealed partial class ShellViewModel
{
    private RelayCommand? _scrollMessagesToEndCommand;

    public string ShellTopAccountText => string.IsNullOrWhiteSpace(AccountSummary) ? string.Empty : "@" + AccountSummary.Trim().TrimStart('@');

    public RelayCommand ScrollMessagesToEndCommand =>
        _scrollMessagesToEndCommand ??= new RelayCommand(() => ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty));

    /// <summary>
    /// The key a shown row is known by in the loaded-message set (see GetMessageKey).
    /// </summary>
    private static string GetRenderedMessageKey(ChatMessageItemViewModel message)
    {
        if (!string.IsNullOrWhiteSpace(message.MessageId))
        {
            return message.MessageId.Trim();
        }

        var sequence = ParseConversationSeq(message.ConversationSeq);
        return sequence > 0 ? $"seq:{sequence}" : string.Empty;
    }

    public bool IsChatDebugRecordCountVisible => _supportDebugRecordStatsEnabled && !string.IsNullOrWhiteSpace(_chatDebugRecordCountText);

    public string ChatDebugRecordCountText => _chatDebugRecordCountText ?? string.Empty;

    /// <summary>
    /// In support debug mode the chat shows how many real records the open conversation holds.
    /// </summary>
    public void SetSupportDebugRecordStatsEnabled(bool enabled)
    {
        if (_supportDebugRecordStatsEnabled == enabled)
        {
            return;
        }

        _supportDebugRecordStatsEnabled = enabled;
        ObserveDebugMessages(enabled ? Messages : null);
        QueueDebugRecordCountRefresh();
    }

    private void ObserveDebugMessages(ObservableCollection<ChatMessageItemViewModel>? messages)
    {
        if (_debugObservedMessages is not null)
        {
            _debugObservedMessages.CollectionChanged -= OnDebugObservedMessagesChanged;
        }

        _debugObservedMessages = messages;
        if (_debugObservedMessages is not null)
        {
            _debugObservedMessages.CollectionChanged += OnDebugObservedMessagesChanged;
        }
    }

    private void OnDebugObservedMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        QueueDebugRecordCountRefresh();
    }

    /// <summary>
    /// Many list changes in a row count once, after they are done.
    /// </summary>
    private void QueueDebugRecordCountRefresh()
    {
        if (_debugRecordCountRefreshQueued)
        {
            return;
        }

        _debugRecordCountRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _debugRecordCountRefreshQueued = false;
            _chatDebugRecordCountText = _supportDebugRecordStatsEnabled && SelectedConversation is not null
                ? $"{T("调试记录")} {ChatDebugRecordCounter.Count(Messages.Select(message => message.MessageId ?? string.Empty))}"
                : null;
            OnPropertyChanged(nameof(ChatDebugRecordCountText));
            OnPropertyChanged(nameof(IsChatDebugRecordCountVisible));
        }, DispatcherPriority.Background);
    }
}

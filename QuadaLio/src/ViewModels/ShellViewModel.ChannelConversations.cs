using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Subscribed channels appear in the conversation list as chat type 3 rows, mirrored from the
/// channel page's list whenever it changes.
/// </summary>
public sealed partial class ShellViewModel
{
    private bool _channelsAvailable;

    /// <summary>
    /// Follows the server's channel feature flag: turning it on starts the channel list when the
    /// chat workspace is shown, turning it off pauses it and takes the channel rows out of the
    /// conversation list.
    /// </summary>
    private void RefreshChannelsAvailability()
    {
        var enabled = ChannelsEnabled;
        if (_channelsAvailable == enabled)
        {
            return;
        }

        _channelsAvailable = enabled;
        OnPropertyChanged(nameof(ChannelsEnabled));
        if (Channels is null)
        {
            return;
        }

        if (enabled)
        {
            if (IsChatWorkspacePageVisible)
            {
                _ = Channels.ResumeAsync();
            }
        }
        else
        {
            Channels.Pause();
            SyncChannelConversations();
        }
    }

    /// <summary>
    /// Adds, updates and removes the chat type 3 conversations so they match the channel list,
    /// and recomputes the channel share of the unread badge (muted channels do not count).
    /// </summary>
    private void SyncChannelConversations()
    {
        var rows = ChannelsEnabled && Channels is not null ? Channels.ConversationRows : Array.Empty<ChannelRow>();
        var byId = new Dictionary<string, ChannelRow>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            byId[row.Id] = row;
        }

        for (var index = Conversations.Count - 1; index >= 0; index--)
        {
            var conversation = Conversations[index];
            if (conversation.ChatType != 3 || byId.ContainsKey(conversation.TargetId))
            {
                continue;
            }

            if (ReferenceEquals(conversation, SelectedConversation))
            {
                _allowConversationClear = true;
                try { SelectedConversation = null; }
                finally { _allowConversationClear = false; }
            }

            Conversations.RemoveAt(index);
            var key = GetConversationCacheKey(conversation);
            _listConversationIndex.Remove(key);
            _loadedConversationKeys.Remove(key);
        }

        var channelUnread = 0L;
        var apiBaseUrl = _session.ApiBaseUrl;
        foreach (var row in byId.Values)
        {
            var entry = row.Entry;
            var head = entry.Conversation;
            var name = FirstNonEmpty(head?.Name ?? string.Empty, entry.Channel.Name, row.Id);
            var avatar = MediaUrlResolver.ResolveMediaUrl(
                FirstNonEmpty(head?.Avatar ?? string.Empty, entry.Channel.Avatar ?? string.Empty, "/static/channel-avatars/" + row.Id + ".png"),
                apiBaseUrl);
            var timestamp = ParseChannelNumber(head?.LatestTime);
            var time = TimeLabelFormatter.FormatConversationTime(timestamp);
            var preview = head is null || string.IsNullOrWhiteSpace(head.LatestContent) && head.LatestMsgType == 0
                ? string.Empty
                : BuildRenderableConversationPreview(head.LatestContent, head.LatestContent, head.LatestMsgType);
            var unread = (int)Math.Clamp(ParseChannelNumber(head?.UnreadCount), 0, int.MaxValue);
            var muted = entry.Subscription.Muted;
            var pinned = entry.Subscription.Pinned;
            var seq = ParseChannelNumber(head?.LastSeq);
            var key = "3:" + row.Id;
            var conversation = Conversations.FirstOrDefault(c => c.ChatType == 3 && string.Equals(c.TargetId, row.Id, StringComparison.Ordinal));
            // The open channel is being read, so the list never shows it unread.
            var isOpen = ReferenceEquals(conversation, SelectedConversation) && IsChatWorkspacePageVisible;
            if (conversation is null)
            {
                conversation = new ConversationItemViewModel(
                    name,
                    BuildAvatarText(name),
                    avatar,
                    preview,
                    time,
                    timestamp,
                    3,
                    row.Id,
                    FirstNonEmpty(head?.ConversationId ?? string.Empty, "channel:" + row.Id),
                    unread,
                    muted,
                    pinned,
                    conversationSeq: seq,
                    messageType: head?.LatestMsgType ?? 0,
                    rawContent: head?.LatestContent ?? string.Empty);
                Conversations.Add(conversation);
                _loadedConversationKeys.Add(key);
            }
            else
            {
                conversation.ApplyProfileSnapshot(name, BuildAvatarText(name), avatar);
                conversation.ApplySessionSnapshot(preview, time, timestamp, isOpen ? 0 : unread, string.Empty, seq);
                conversation.ApplySessionState(muted, pinned);
            }

            _listConversationIndex[key] = conversation;
            if (!muted && !isOpen)
            {
                channelUnread += unread;
            }
        }

        _channelUnreadCount = (int)Math.Min(int.MaxValue, channelUnread);
        SortConversations();
        RefreshConversationState();
        // An open channel's header follows a rename (a channel loads no peer detail of its own).
        if (SelectedConversation is { ChatType: 3 } open)
        {
            _chatPeerDisplayName = open.Name;
            _chatCopyText = open.Name;
            RefreshChatHeaderState();
        }
    }

    /// <summary>
    /// Channel heads carry numbers as decimal strings; anything unreadable counts as 0.
    /// </summary>
    private static long ParseChannelNumber(string? value)
    {
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0L;
    }
}

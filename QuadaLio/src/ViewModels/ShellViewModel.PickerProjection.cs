/*
 * Keeps a friend picker's item list in step with the shell's friend data. A full render snapshots
 * the available friends, sorts them on a worker task and hands the ordered items to the UI through
 * OnFriendPickerUiAsync. Smaller batches patch single rows in place through ApplyDirtyIds.
 * QueueUpdate collects changed ids or asks for a full render, and the running flag keeps a single
 * ProcessUpdatesAsync loop per projection, which drains the pending work while the picker scope
 * stays current. Selectors offers small accessor methods on one shared instance.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AnimatedImage.Avalonia;
using QuadaLio.Shared;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Sync;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Infrastructure.PrettyNumbers;
using QRCoder;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    private sealed partial class PickerRenderState<T> where T : class
    {
        /// <summary>
        /// Friend snapshot taken for one render pass; it is already filtered to available friends
        /// and merged with list profiles.
        /// </summary>
        public FriendListItem[] input;
        /// <summary>
        /// Projection version captured when the snapshot was taken.
        /// </summary>
        public long version;
        public T[] next;
        /// <summary>
        /// Reset to false before each UI hand-off; RenderAllAsync repeats the render while it stays
        /// false and the scope is still current.
        /// </summary>
        public bool applied;
        public FriendPickerProjection<T> projection;
        /// <summary>
        /// Sorts by DisplayName with the current culture, ignoring case, then builds each item with
        /// the projection's create delegate; "bob" and "Alice" come out as Alice, bob.
        /// </summary>
        public T[] OrderedItems()
        {
            return Enumerable.ToArray(Enumerable.Select(Enumerable.OrderBy(this.input, delegate (FriendListItem x)
            {
                return x.DisplayName;
            }, StringComparer.CurrentCultureIgnoreCase), projection.create));
        }
    }

    private sealed class Selectors
    {
        /// <summary>
        /// Shared instance, so callers can pass these methods as delegates without allocating a new
        /// object each time.
        /// </summary>
        public static readonly Selectors Instance = new Selectors();
        public Selectors()
        {
        }

        internal string SessionRowId(JsonElement row)
        {
            return ListSyncProtocol.Id(row, "sessions");
        }

        internal bool IsPinned(ConversationItemViewModel x)
        {
            return x.IsPinned;
        }

        internal long LatestTimestamp(ConversationItemViewModel x)
        {
            return x.LatestTimestamp;
        }

        internal string Initial(ContactFriendItemViewModel x)
        {
            return x.Initial;
        }

        internal string Name(ContactFriendItemViewModel x)
        {
            return x.Name;
        }

        internal ContactFriendItemViewModel EntryItem(System.ValueTuple<ContactFriendItemViewModel, JsonElement?> entry)
        {
            return entry.Item1;
        }

        internal void BeginSendingWithProgress(ChatMessageItemViewModel viewModel)
        {
            viewModel.SetSending();
            // Starts progress at 0.01 rather than 0, so the upload shows as begun.
            viewModel.BeginUploadProgress(0.01);
        }

        internal void BeginSending(ChatMessageItemViewModel viewModel)
        {
            viewModel.SetSending();
        }

        internal bool IsMomentNotification(object item)
        {
            return item is MomentNotificationItemViewModel;
        }
    }

    private sealed class FriendPickerProjection<T> where T : class
    {
        public Func<T, bool> isFriend;
        public ShellViewModel owner;
        public FriendPickerScope scope;
        public Func<FriendListItem, T> create;
        public ObservableCollection<T> items;
        public Func<T, bool> selected;
        public Func<T, string> key;
        public Action<T, bool> select;
        /// <summary>
        /// Maps friend id to the item now in items; ApplyDirtyIds and QueueUpdate use it to find
        /// existing rows.
        /// </summary>
        public Dictionary<string, T> index;
        public Action filtered;
        public long renderedVersion;
        /// <summary>
        /// Ids changed since the last patch; cleared each time a batch is taken or a full render
        /// replaces it.
        /// </summary>
        public HashSet<string> dirtyIds;
        public bool full;
        /// <summary>
        /// True while a ProcessUpdatesAsync loop is active, so QueueUpdate starts a second loop
        /// only after the first has ended.
        /// </summary>
        public bool running;

        internal bool MatchesFriendFilter(T x)
        {
            // A null filter accepts every item.
            Func<T, bool> isFriend = this.isFriend;
            return isFriend == null || isFriend(x);
        }

        internal async System.Threading.Tasks.Task RenderAllAsync()
        {
            while (owner.IsCurrentFriendPicker(scope))
            {
                var state = new PickerRenderState<T>();
                state.projection = this;
                state.version = owner._pickerProjectionVersion;
                // Snapshot is built on the calling thread; only the sorting and item creation run
                // on the worker task.
                state.input = owner._pickerFriends.Values.Where(IsAvailable).Select(owner.MergeListFriendProfile).ToArray();
                // ConfigureAwait(true) resumes on the captured context, so the following UI
                // hand-off and field access happen there; the scope token cancels the sort.
                state.next = await System.Threading.Tasks.Task.Run<T[]>(state.OrderedItems, scope.Token).ConfigureAwait(true);
                state.applied = false;
                await owner.OnFriendPickerUiAsync(scope, state.Apply).ConfigureAwait(true);
                if (state.applied || !owner.IsCurrentFriendPicker(scope)) break;
            }
        }

        internal bool IsAvailable(FriendListItem x)
        {
            return owner.IsPickerFriendAvailable(scope.Kind, x.FriendId);
        }

        internal void ApplyDirtyIds(string[] ids)
        {
            owner.ApplyPickerSelectionUpdate(() => {
                foreach (string id in ids)
                {
                    index.TryGetValue(id, out var existing);
                    if (!owner.IsPickerFriendAvailable(scope.Kind, id))
                    {
                        if (existing != null)
                        {
                            // A selected friend who became unavailable is reported as invalidated
                            // before being deselected and dropped.
                            if (selected(existing)) owner.MarkPickerSelectionInvalidated(scope.Kind, id);
                            select(existing, false);
                            items.Remove(existing);
                            index.Remove(id);
                        }
                        continue;
                    }
                    var next = create(owner.MergeListFriendProfile(owner._pickerFriends[id]));
                    // New friends are appended at the end, not placed in sorted order; a later
                    // full render restores the order.
                    if (existing == null) items.Add(next);
                    else
                    {
                        // The replacement item takes over the old row's position and selection
                        // state, and the old item is deselected first.
                        var wasSelected = selected(existing);
                        select(existing, false);
                        items[items.IndexOf(existing)] = next;
                        select(next, wasSelected);
                    }
                    index[id] = next;
                }
            });
            // Runs once after the whole batch, not once per id.
            filtered();
        }

        internal async System.Threading.Tasks.Task ProcessUpdatesAsync()
        {
            try
            {
                while (owner.IsCurrentFriendPicker(scope))
                {
                    // A large backlog is cheaper to handle as a full render, so the ids are
                    // dropped and the full flag is set.
                    if (dirtyIds.Count >= RedPacketClaimPageSize) { full = true; dirtyIds.Clear(); }
                    if (full)
                    {
                        full = false;
                        await RenderAllAsync().ConfigureAwait(true);
                        if (renderedVersion == owner._pickerProjectionVersion) full = false;
                        continue;
                    }
                    if (dirtyIds.Count > 0)
                    {
                        var ids = dirtyIds.ToArray();
                        dirtyIds.Clear();
                        await owner.OnFriendPickerUiAsync(scope, () => ApplyDirtyIds(ids)).ConfigureAwait(true);
                    }
                    else break;
                }
            }
            finally
            {
                // Cleared even when a render throws or is cancelled, so a later QueueUpdate can
                // start a new loop.
                running = false;
            }
        }

        internal void QueueUpdate(IReadOnlyCollection<string> ids)
        {
            if (!owner.IsCurrentFriendPicker(scope)) return;
            owner.ApplyPickerSelectionUpdate(() => {
                // With null ids, every indexed id is checked. Selected entries that are no longer
                // available are deselected at once, before the queued re-render.
                foreach (string id in ids ?? index.Keys.ToArray()) if (index.TryGetValue(id, out var existing) && selected(existing) && !owner.IsPickerFriendAvailable(scope.Kind, id)) { owner.MarkPickerSelectionInvalidated(scope.Kind, id); select(existing, false); }
            });
            // Null ids, or a batch at least RedPacketClaimPageSize long, ask for a full render;
            // otherwise the ids join the pending set.
            if (ids == null || ids.Count >= RedPacketClaimPageSize) full = true; else dirtyIds.UnionWith(ids);
            if (running)
            {
                return;
            }
            running = true;
            // The task is stored on the scope and handed to ObservePickerUpdateAsync rather than
            // awaited here.
            scope.PendingUpdate = ProcessUpdatesAsync();
            ObservePickerUpdateAsync(scope.PendingUpdate);
        }
    }
}

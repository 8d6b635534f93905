using System.Net.Http;
using QuadaLio.Infrastructure.Channels;

namespace QuadaLio.ViewModels;

/// <summary>
/// The channel list refresh and the member management dialog: paged member lists and the
/// admin, demote, ban and remove actions on one member.
/// </summary>
public sealed partial class ChannelsPageViewModel
{
    /// <summary>
    /// Member status the server gives a member who is barred from subscribing; active members
    /// have status 1, like subscriptions.
    /// </summary>
    private const int BannedMemberStatus = 2;

    /// <summary>
    /// Reloads the subscribed channels with their conversation heads. A background refresh (the
    /// maintenance timer, reconnects, resume) is skipped while another list update holds the gate
    /// and shows the loading state only before the list has loaded once; a manual refresh waits
    /// for the gate and always shows it.
    /// </summary>
    private async Task RefreshAsync(bool background)
    {
        if (!_active || _directory is null || _visible is null)
        {
            return;
        }

        var epoch = _epoch;
        var directory = _directory;
        var token = _visible.Token;
        if (background)
        {
            if (!await _listGate.WaitAsync(0, token))
            {
                return;
            }
        }
        else
        {
            await _listGate.WaitAsync(token);
        }

        try
        {
            if (!background || !_directoryLoaded)
            {
                Loading = true;
            }

            var entries = await directory.RefreshAsync(token, conversations: true);
            if (!Current(epoch) || !ReferenceEquals(directory, _directory))
            {
                return;
            }

            // A post's discussion (a child channel) is opened from its post, not listed as a channel.
            var rows = entries.Where(entry => entry.Channel.ParentChannelId == "0").Select(entry => new ChannelRow(entry)).ToArray();
            var changed = !_directoryLoaded
                || !_rows.OrderBy(r => r.Id, StringComparer.Ordinal).SequenceEqual(rows.OrderBy(r => r.Id, StringComparer.Ordinal));
            _rows = rows;
            _directoryLoaded = true;
            Error = "";
            // A channel that is no longer subscribed cannot stay open.
            var selected = Selected;
            if (selected is not null && !_rows.Any(r => r.Id == selected.Id))
            {
                Selected = null;
            }

            if (changed)
            {
                Filter();
                ConversationsChanged?.Invoke(this, EventArgs.Empty);
            }

            await RenewHeads(false);
        }
        finally
        {
            _listGate.Release();
            if (Current(epoch))
            {
                Loading = false;
                NotifyCommands();
            }
        }
    }

    /// <summary>
    /// Loads the member page at the cursor (`"0"` is the first page) for the current filter and
    /// search. Members who may not see every subscriber get the staff list (owner and admins)
    /// only. A changed filter or keyword starts a new query from the first page.
    /// </summary>
    private async Task LoadManagementAsync(string at)
    {
        if (!_active || _visible is null || Selected is not { } channel || !IsManagement)
        {
            return;
        }

        var epoch = _epoch;
        var generation = _managementGeneration;
        var cid = channel.Id;
        var token = _visible.Token;
        var status = ManagementBanned ? BannedMemberStatus : 1;
        var staffOnly = !CanViewAllMembers;
        var keyword = CanFilterMembers ? ManagementSearch.Trim() : "";
        var page = _managementPage is { } current
            && current.ChannelId == cid
            && current.Status == status
            && current.StaffOnly == staffOnly
            && current.Keyword == keyword
                ? current
                : new ChannelManagementPage(cid, status, staffOnly, keyword);
        if (!ReferenceEquals(page, _managementPage))
        {
            at = "0";
        }

        DialogBusy = true;
        DialogError = "";
        try
        {
            var json = await _io.RequestAsync(HttpMethod.Get, page.Path(at), null, token);
            if (!ManagementCurrent(epoch, generation, cid) || !IsManagement)
            {
                return;
            }

            page.Accept(json, at);
            _managementPage = page;
            // The acting member's own rights decide which row actions are offered.
            _managementActor = _reader?.View.Replica?.Subscription ?? _directory?.LatestSubscription(cid);
            var rows = page.Rows.Select(ManagementRow).ToArray();
            ManagementRows.Clear();
            foreach (var row in rows)
            {
                ManagementRows.Add(row);
            }
        }
        finally
        {
            if (Current(epoch))
            {
                DialogBusy = false;
            }
        }
    }

    /// <summary>
    /// Applies the confirmed action to the member chosen from the list, then returns to the
    /// member list at the same page and reloads it, together with the channel detail (member
    /// count and preview).
    /// </summary>
    private async Task SaveManagementAsync(string kind, string cid, CancellationToken token)
    {
        var member = _managementTarget?.Member ?? throw new InvalidOperationException("请选择成员");
        var epoch = _epoch;
        var generation = _managementGeneration;
        var path = "/" + cid + "/members/" + Uri.EscapeDataString(member.UserId);
        switch (kind)
        {
            case "member-admin":
                var permissions = MemberRights.Where(right => right.Enabled).Aggregate(0, (bits, right) => bits | right.Bit);
                await _io.RequestAsync(HttpMethod.Put, path + "/admin", new { permissions, version = member.Version }, token);
                break;
            case "member-demote":
                await _io.RequestAsync(HttpMethod.Delete, path + "/admin", new { version = member.Version }, token);
                break;
            case "member-ban":
                // The same dialog lifts the restriction when the banned list is shown.
                await _io.RequestAsync(ManagementBanned ? HttpMethod.Delete : HttpMethod.Post, path + "/ban", new { version = member.Version }, token);
                break;
            case "member-remove":
                await _io.RequestAsync(HttpMethod.Delete, path, new { version = member.Version }, token);
                break;
            default:
                return;
        }

        if (!ManagementCurrent(epoch, generation, cid))
        {
            return;
        }

        _managementTarget = null;
        _dialog = "members";
        DialogError = "";
        NotifyDialog();
        if (_reader is { } reader)
        {
            await reader.RefreshAsync(true);
        }

        if (ManagementCurrent(epoch, generation, cid))
        {
            await LoadManagementAsync(_managementPage?.Cursor ?? "0");
        }
    }
}

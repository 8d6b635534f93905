/*
 * Keeps the "friends" and "sessions" lists in step with the server for one account and device, and
 * persists each result through Store. RefreshAsync merges concurrent requests into one Flight per
 * domain. RunFlightAsync runs SyncAsync in a retry loop. SyncAsync checks the server's
 * capabilities, then does one of two things: it pages through the legacy list, or it bootstraps
 * from a snapshot and follows it with delta windows. Every result passes through Commit, which
 * saves it, records it in _states and updates the sessions preview. All shared fields are guarded
 * by _gate, and events are raised outside that lock.
 */
using System.Numerics;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Sessions;

namespace QuadaLio.Infrastructure.Sync;

/// <summary>Account-scoped revision authority gated by capabilities and monotonic responses.</summary>
public sealed partial class AccountListSynchronizer : IDisposable
{
    /// <summary>
    /// _gate guards flights, committed states, preview fields and the recovery generation.
    /// _cacheReadGate only serializes calls to ReadCache.
    /// </summary>
    private readonly object _gate=new(), _cacheReadGate=new();
    /// <summary>
    /// This is called on every request, so GetAsync can refuse to continue when the user or device
    /// differs from the pair captured at construction.
    /// </summary>
    private readonly Func<LoginSession> _session;
    private readonly string _userId, _deviceId;
    private readonly IListSyncTransport _transport;
    /// <summary>
    /// This is true only when the constructor built the default transport, and only then does
    /// ReleaseResourcesAsync dispose it.
    /// </summary>
    private readonly bool _ownsTransport;
    /// <summary>
    /// The linked source is cancelled either by the caller's lifetime token or by Dispose, and
    /// every request and Store check uses its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private readonly CancellationToken _token;
    /// <summary>
    /// RefreshAsync creates one Flight per domain on first use and keeps it for later refreshes.
    /// </summary>
    private readonly Dictionary<string,Flight> _flights=new();
    /// <summary>
    /// Commit writes the latest committed state per domain here, and SessionFirstPage takes the
    /// sessions version from it.
    /// </summary>
    private readonly Dictionary<string,ListSyncState> _states=new();
    /// <summary>
    /// These are the IDs of sessions touched by committed delta pages while the preview is open,
    /// and SessionFirstPage hides those rows.
    /// </summary>
    private readonly HashSet<string> _previewExclusions=new(StringComparer.Ordinal);
    private JsonElement[] _previewRows=[];
    /// <summary>
    /// This is a lazily filtered copy of _previewRows. It is reset to null whenever the rows or the
    /// exclusions change, so the getter rebuilds it.
    /// </summary>
    private JsonElement[]? _visiblePreviewRows;
    /// <summary>
    /// Sessions count as recovering from the start, until a sessions sync of the current generation
    /// succeeds.
    /// </summary>
    private volatile bool _sessionRecoveryPending=true;
    public bool IsReceivingSessions=>_sessionRecoveryPending&&!_sessionRecoveryFailed;
    public bool SessionRecoveryFailed=>_sessionRecoveryFailed;
    public event Action? SessionRecoveryChanged;
    public AccountListSyncStore Store{get;}
    public event Action<ListSyncState>? StatePublished;
    public event Action<SessionListPreview>? SessionFirstPagePublished;
    /// <summary>
    /// Incrementing the generation stops a sessions sync that was already running from clearing the
    /// pending flag when it finishes. The event fires only if the visible state changes, for
    /// example from not pending to pending, or from failed to pending.
    /// </summary>
    public void BeginSessionRecovery()
    {
        bool changed;
        lock(_gate)
        {
            changed=!_sessionRecoveryPending||_sessionRecoveryFailed;
            _sessionRecoveryGeneration++;
            _sessionRecoveryPending=true;
            _sessionRecoveryFailed=false;
        }
        if(changed)SessionRecoveryChanged?.Invoke();
    }
    private volatile bool _sessionRecoveryFailed;
    private long _sessionRecoveryGeneration;
    /// <summary>One private read-only list preview.</summary>
    public SessionListPreview? SessionFirstPage
    {get{lock(_gate)return _previewClosed||_previewRows.Length==0||_token.IsCancellationRequested?null:new(_states.GetValueOrDefault("sessions")?.Version??0,(_visiblePreviewRows??=[.._previewRows.Where(row=>!_previewExclusions.Contains(ListSyncProtocol.Id(row,"sessions")))]),true);}}

    /// <summary>
    /// Each refresh request increments Dirty, and the runner compares it with its own snapshot to
    /// detect requests that arrived mid-sync. Rebuild stays set until an attempt consumes it. All
    /// concurrent callers share Task.
    /// </summary>
    private sealed class Flight{public Task<ListSyncState>? Task;public long Dirty;public bool Rebuild;}
    /// <summary>
    /// The session is read once to fix the user and device IDs and to create Store. A transport
    /// passed in by the caller remains owned by that caller.
    /// </summary>
    public AccountListSynchronizer(Func<LoginSession> session,CancellationToken lifetime,
        IListSyncTransport? transport=null,string? directory=null,IListRealtimeTransport? realtime=null)
    {
        _session=session;var current=session();_userId=current.UserId;_deviceId=current.DeviceId;
        Store=new(current,directory);_transport=transport??new ListSyncTransport(null,realtime);
        _ownsTransport=transport is null;_lifetime=CancellationTokenSource.CreateLinkedTokenSource(lifetime);_token=_lifetime.Token;
    }
    /// <summary>
    /// Runs the locked cache read on the thread pool, so callers never block on _cacheReadGate.
    /// </summary>
    public Task<ListSyncState?> ReadAsync(string domain)=>Task.Run(()=>Read(domain));
    private ListSyncState? Read(string domain){lock(_cacheReadGate)return ReadCache(domain);}
    /// <summary>
    /// While a flight is running, this returns the same task and only marks it dirty. For example,
    /// two calls made mid-run raise Dirty from 1 to 3 while the runner saw 1, so the runner syncs
    /// again.
    /// </summary>
    public Task<ListSyncState> RefreshAsync(string domain,bool rebuild=false)
    {
        ListSyncProtocol.Require(domain is "friends"or"sessions","unknown domain");
        lock(_gate)
        {
            Store.Check(_token);
            if(!_flights.TryGetValue(domain,out var flight))_flights[domain]=flight=new();
            flight.Dirty++;flight.Rebuild|=rebuild;
            return flight.Task??=Task.Run(()=>RunFlightAsync(domain,flight));
        }
    }
    /// <summary>
    /// A sync that succeeds may run once more immediately if it became dirty. Otherwise it clears
    /// Task and schedules a delayed follow-up. A failed sessions sync is retried only while a newer
    /// recovery generation has started.
    /// </summary>
    private async Task<ListSyncState> RunFlightAsync(string domain,Flight flight)
    {
        long generation=-1;
        try
        {
            for(int attempts=0;;)
            {
                long seen;bool rebuild;
                // Consuming Rebuild under the lock means a rebuild requested during this attempt
                // survives into the next pass.
                lock(_gate){seen=flight.Dirty;rebuild=flight.Rebuild;flight.Rebuild=false;generation=_sessionRecoveryGeneration;}
                ListSyncState state;
                try{state=await SyncAsync(domain,rebuild).ConfigureAwait(false);}
                catch(Exception)
                {
                    lock(_gate)
                    {
                        // Only sessions failures that overlap a BeginSessionRecovery are retried.
                        // Any other failure propagates to the outer catch.
                        if(domain!="sessions"||generation==_sessionRecoveryGeneration||_token.IsCancellationRequested)throw;
                        flight.Rebuild|=rebuild;
                    }
                    // The first retry is immediate and later ones wait one second. The generation
                    // is re-read on every pass, so a failure with no newer recovery ends the loop.
                    if(++attempts<2)continue;
                    await Task.Delay(1000,_token).ConfigureAwait(false);
                    continue;
                }
                Store.Check(_token);
                if(domain=="sessions")
                {
                    bool changed=false;
                    lock(_gate)
                    {
                        // Completing startup stops GetAsync from marking sessions sync requests as
                        // passive. It also discards the preview, because the full list now
                        // supersedes it.
                        _sessionStartupComplete=true;
                        _previewClosed=true;_previewRows=[];_visiblePreviewRows=null;_previewExclusions.Clear();
                        // Pending and failed are cleared only when no newer recovery began during
                        // this sync.
                        if(generation==_sessionRecoveryGeneration)
                        {
                            changed=_sessionRecoveryPending||_sessionRecoveryFailed;_sessionRecoveryPending=false;_sessionRecoveryFailed=false;
                        }
                    }
                    if(changed)SessionRecoveryChanged?.Invoke();
                }
                StatePublished?.Invoke(state);
                lock(_gate)
                {
                    // A recovery that began during the sync marks the flight dirty, so the new
                    // generation gets its own pass.
                    if(domain=="sessions"&&generation!=_sessionRecoveryGeneration)flight.Dirty++;
                    // The attempts counter is shared with failure retries, so there is at most one
                    // immediate rerun. Task is cleared before returning so the next RefreshAsync
                    // starts a fresh flight.
                    if(flight.Dirty!=seen&&++attempts<2)continue;
                    flight.Task=null;
                    // Requests that are still outstanding are handed to a delayed refresh instead
                    // of being dropped.
                    if(flight.Dirty!=seen)_=ContinueDirtyAsync(domain);
                    return state;
                }
            }
        }
        catch
        {
            // Task is cleared so later refreshes can start again. For a pending sessions recovery,
            // a newer generation schedules another try. Otherwise the recovery is marked failed,
            // and the event is raised only on the transition to failed.
            bool failed=false;
            lock(_gate)
            {flight.Task=null;if(domain=="sessions"&&_sessionRecoveryPending&&!_token.IsCancellationRequested){if(generation!=_sessionRecoveryGeneration)_=ContinueDirtyAsync(domain);else{failed=!_sessionRecoveryFailed;_sessionRecoveryFailed=true;}}}
            if(failed)SessionRecoveryChanged?.Invoke();
            throw;
        }
    }
    /// <summary>
    /// Waits one second and then refreshes. All exceptions are swallowed, including cancellation
    /// during Dispose, because nothing awaits this task.
    /// </summary>
    private async Task ContinueDirtyAsync(string domain)
    {try{await Task.Delay(1000,_token).ConfigureAwait(false);await RefreshAsync(domain).ConfigureAwait(false);}catch(Exception){}}
    /// <summary>
    /// The token is checked both before and after the transport call. A sessions sync request
    /// issued before startup completes is sent as passive.
    /// </summary>
    private async Task<JsonElement> GetAsync(string path)
    {
        var token=_token;Store.Check(token);var session=_session();
        ListSyncProtocol.Require(session.UserId==_userId&&session.DeviceId==_deviceId,"account changed");
        bool passive=!_sessionStartupComplete&&path.StartsWith("/sessions/sync?",StringComparison.Ordinal);
        var value=await _transport.GetAsync(session,path,token,passive).ConfigureAwait(false);
        Store.Check(token);return value;
    }
    private Task<JsonElement?>? _capabilities;
    private volatile bool _sessionStartupComplete;
    private bool _sessionPreviewSupported,_recentPreviewPublished,_previewClosed;
    private Task? _sessionPreview;
    /// <summary>
    /// Requires protocol 1 and records whether sessions offer recent_preview. A 404 or 429 answer
    /// is treated as "no capabilities". The cached task is cleared so the next call fetches again,
    /// recovery is marked failed, and the preview is closed. Returning null leads SupportedAsync to
    /// choose the legacy path.
    /// </summary>
    private async Task<JsonElement?> CapabilitiesAsync()
    {
        try{var c=await GetAsync("/sync/capabilities").ConfigureAwait(false);var domains=c.GetProperty("domains");ListSyncProtocol.Require(c.GetProperty("protocol").GetInt32()==1,"capabilities protocol");_sessionPreviewSupported=domains.GetProperty("sessions").TryGetProperty("recent_preview",out var preview)&&preview.ValueKind==JsonValueKind.True;return c;}
        catch(Exception ex) when(ex.HttpStatus() is 404 or 429)
        {
            lock(_gate)
            {
                _capabilities=null;
                _sessionRecoveryFailed=true;
                _previewClosed=true;
                _previewRows=[];
                _previewExclusions.Clear();
                _visiblePreviewRows=null;
            }
            SessionRecoveryChanged?.Invoke();return null;
        }
    }
    /// <summary>
    /// All callers share one capabilities task. On failure the cache is cleared only if it still
    /// holds this task, so a newer fetch is not discarded. Missing snapshot or delta support
    /// returns false. Sessions with unknown revision semantics throw instead.
    /// </summary>
    private async Task<bool> SupportedAsync(string domain)
    {
        JsonElement? caps;
        Task<JsonElement?> task;
        lock(_gate) task=_capabilities??=CapabilitiesAsync();
        try{caps=await task.ConfigureAwait(false);}
        catch
        {
            lock(_gate){if(ReferenceEquals(_capabilities,task))_capabilities=null;}
            throw;
        }
        if(caps is null) return false;
        var value=caps.Value;ListSyncProtocol.Require(value.GetProperty("protocol").GetInt32()==1,"unknown capabilities protocol");
        var d=value.GetProperty("domains").GetProperty(domain);
        if(domain=="sessions") _sessionPreviewSupported=d.TryGetProperty("recent_preview",out var preview)&&preview.ValueKind==JsonValueKind.True;
        if(!ListSyncProtocol.Bool(d,"snapshot"))return false;
        if(domain=="friends")return ListSyncProtocol.Bool(d,"relationship_delta");
        if(!ListSyncProtocol.Bool(d,"commit_ordered_delta"))return false;
        ListSyncProtocol.Require(ListSyncProtocol.String(d,"delta_protocol")=="revision_v1"&&
            ListSyncProtocol.String(d,"unread_source")=="committed_projection","unsupported session revision semantics");return true;
    }
    /// <summary>
    /// Without revision support, the legacy list is used, but only if no revision baseline has been
    /// saved. Otherwise this throws.
    /// </summary>
    private async Task<ListSyncState> SyncAsync(string domain,bool rebuild)
    {
        _=_token;
        bool supported=await SupportedAsync(domain).ConfigureAwait(false);
        // The preview fetch starts at most once, only before startup completes and only when the
        // server offers it.
        if(domain=="sessions"&&!_sessionStartupComplete&&_sessionPreviewSupported&&_sessionPreview is null) _sessionPreview=PublishRecentPreviewAsync();
        var durable=Read(domain);
        if(!supported)
        {
            ListSyncProtocol.Require(durable is null||durable.Legacy,"server no longer supports the saved revision baseline");
            return await LegacyAsync(domain,durable).ConfigureAwait(false);
        }
        // A ListResetException reloads the durable state and forces a rebuild. After three resets
        // this throws and the stored list is kept.
        for(int resets=0;resets<3;resets++)
        {
            try
            {
                // A snapshot is needed on an explicit rebuild, on first sync, or when moving up
                // from a legacy baseline.
                bool bootstrap=rebuild||durable is null||durable.Legacy;
                if(bootstrap)
                {
                    durable=await SnapshotAsync(domain,durable?.Version??0).ConfigureAwait(false);
                    StatePublished?.Invoke(durable);
                }
                // Each window drains delta pages until has_more is false. The loop stops once the
                // unread revision no longer exceeds the applied revision. After a bootstrap, the
                // first window never ends the loop, so at least two windows run.
                for(int window=0;window<4;window++)
                {
                    durable=await DeltaWindowAsync(durable!).ConfigureAwait(false);
                    if((!bootstrap||window!=0)&&ListSyncProtocol.Revision(durable.UnreadRevision)<=ListSyncProtocol.Revision(durable.AppliedRevision))break;
                }
                return durable!;
            }catch(ListResetException)
            {
                durable=Read(domain);rebuild=true;
            }
        }
        throw new InvalidDataException("List sync repeatedly reset; last usable list retained");
    }
    /// <summary>
    /// Publishes at most the 50 most recent sessions before the full sync finishes. Results are
    /// ignored once startup has completed, or when the response is a reset or not in recent_history
    /// mode. Failures are swallowed, and if the preview is already closed the event gets an
    /// unflagged copy of the rows.
    /// </summary>
    private async Task PublishRecentPreviewAsync()
    {
        try{var raw=await GetAsync("/sessions/sync?preview=1&page_size=50").ConfigureAwait(false);lock(_gate)if(_sessionStartupComplete)return;if(!ListSyncProtocol.Reset(raw)&&ListSyncProtocol.String(raw,"mode")=="recent_history"){var rows=raw.GetProperty("changes").EnumerateArray().Select(x=>x.Clone()).ToArray();lock(_gate)if(!_sessionStartupComplete&&!_previewClosed){_recentPreviewPublished=true;_previewRows=rows;_visiblePreviewRows=null;}SessionFirstPagePublished?.Invoke(SessionFirstPage??new(0,rows,false));}}
        catch(Exception){}
    }
    /// <summary>
    /// Pages through the snapshot using the server's page size. Every page must repeat the first
    /// page's identity fields, and each page is validated. Rows are capped at 32 MiB and at total.
    /// The last page must match total and the SHA-256 digest of the ordered IDs. The commit sets
    /// Applied and Unread to the snapshot revision ("0" for friends) and Version to version+1.
    /// </summary>
    private async Task<ListSyncState> SnapshotAsync(string domain,long version)
    {
        var ordered=new List<JsonElement>();var ids=new HashSet<string>(StringComparer.Ordinal);
        JsonElement? first=null;string cursor="";HashSet<string> cursors=new(StringComparer.Ordinal);
        int sizeLimit=200,bytes=0;
        while(true)
        {
            var raw=await GetAsync($"/{domain}/snapshot?page_size={sizeLimit}{(cursor.Length==0?"":"&cursor="+Uri.EscapeDataString(cursor))}").ConfigureAwait(false);
            if(ListSyncProtocol.Reset(raw))throw new ListResetException();
            ListSyncProtocol.Require(raw.GetProperty("protocol").GetInt32()==1,"snapshot protocol");
            int total=raw.GetProperty("total").GetInt32();ListSyncProtocol.Require(total>=0&&total<=50000,"snapshot total");
            int page=raw.GetProperty("page_size").GetInt32();ListSyncProtocol.Require(page is>=1 and<=200,"snapshot page size");
            long expires=raw.GetProperty("expires_at").GetInt64();ListSyncProtocol.Require(expires>DateTimeOffset.UtcNow.ToUnixTimeSeconds(),"expired snapshot");
            ListSyncProtocol.Require(ListSyncProtocol.String(raw,"snapshot_id").Length>0&&ListSyncProtocol.String(raw,"sync_cursor").Length>0,"snapshot baseline");
            ListSyncProtocol.Require(ListSyncProtocol.String(raw,"digest_scheme")=="ordered_entity_ids_sha256_v1","digest scheme");
            var meta=raw.GetProperty("metadata");
            if(domain=="sessions")
            {ListSyncProtocol.Require(ListSyncProtocol.String(meta,"sync_protocol")=="revision_v1"&&ListSyncProtocol.String(meta,"scope")=="persisted_sessions"&&ListSyncProtocol.Bool(meta,"unread_authoritative"),"session snapshot metadata");ListSyncProtocol.Revision(ListSyncProtocol.String(meta,"revision"));ListSyncProtocol.Revision(ListSyncProtocol.String(meta,"total_unread"));}
            else ListSyncProtocol.Require(ListSyncProtocol.String(meta,"scope")=="friendship","friend snapshot metadata");
            string rawDigest=ListSyncProtocol.String(raw,"digest");ListSyncProtocol.Require(rawDigest.Length==64&&rawDigest.All(Uri.IsHexDigit),"snapshot digest format");
            // Comparing the fields as parsed JSON nodes means formatting differences are allowed,
            // while any change of value between pages fails.
            if(first.HasValue)foreach(var name in new[]{"snapshot_id","total","page_size","sync_cursor","digest","digest_scheme","metadata","expires_at"})
            ListSyncProtocol.Require(System.Text.Json.Nodes.JsonNode.DeepEquals(System.Text.Json.Nodes.JsonNode.Parse(first.Value.GetProperty(name).GetRawText()),System.Text.Json.Nodes.JsonNode.Parse(raw.GetProperty(name).GetRawText())),"changed snapshot "+name);
            else first=raw;
            sizeLimit=page;var rows=raw.GetProperty("list");ListSyncProtocol.Require(rows.ValueKind==JsonValueKind.Array&&rows.GetArrayLength()<=page,"snapshot page list");
            foreach(var row in rows.EnumerateArray()){ListSyncProtocol.ValidateItem(row,domain);ListSyncProtocol.Require(ids.Add(ListSyncProtocol.Id(row,domain)),"duplicate snapshot ID");bytes+=System.Text.Encoding.UTF8.GetByteCount(row.GetRawText());ListSyncProtocol.Require(bytes<=32*1024*1024&&ordered.Count<total,"snapshot bounds");ordered.Add(row.Clone());}
            bool more=ListSyncProtocol.Bool(raw,"has_more");string next=ListSyncProtocol.String(raw,"next_cursor");
            if(!more){ListSyncProtocol.Require(next.Length==0&&ordered.Count==total&&ListSyncProtocol.Digest(ordered.Select(x=>ListSyncProtocol.Id(x,domain)))==ListSyncProtocol.String(raw,"digest"),"incomplete/corrupt snapshot");var metadata=domain=="sessions"?ListSyncProtocol.String(meta,"revision"):"0";var unread=domain=="sessions"?ListSyncProtocol.String(meta,"total_unread"):null;ListSyncProtocol.Revision(metadata);if(unread!=null)ListSyncProtocol.Revision(unread);return Commit(new(){Domain=domain,Items=ordered,BootstrapComplete=true,Cursor=ListSyncProtocol.String(raw,"sync_cursor"),AppliedRevision=metadata,UnreadRevision=metadata,TotalUnread=unread,Version=version+1,DataVersion=version+1});}
            // An intermediate page must be full and must bring a new, unrepeated cursor, so the
            // paging cannot stall or loop.
            ListSyncProtocol.Require(ordered.Count<total&&rows.GetArrayLength()==page&&next.Length>0&&cursors.Add(next),"non-advancing/short snapshot");
            bool previewFirst;lock(_gate)previewFirst=!_recentPreviewPublished&&!_previewClosed;
            // When no recent preview has appeared, the first page of a sessions snapshot becomes
            // the preview.
            if(domain=="sessions"&&cursor.Length==0&&previewFirst)
            {
                Store.Check(_token);lock(_gate){_previewRows=ordered.ToArray();_visiblePreviewRows=null;}
                SessionFirstPagePublished?.Invoke(SessionFirstPage??new(version,Array.AsReadOnly(ordered.ToArray()),false));
            }
            cursor=next;
        }
    }
    /// <summary>
    /// Follows delta pages from state.Cursor until has_more is false, for at most 50,001 pages, all
    /// of which must share one window revision. Each page is committed on its own with its changes.
    /// Only the final page advances AppliedRevision. DataVersion moves only when the rows changed.
    /// </summary>
    private async Task<ListSyncState> DeltaWindowAsync(ListSyncState state)
    {
        var cursors=new HashSet<string>(StringComparer.Ordinal) { state.Cursor };
        string? boundary=null;
        for(int pageIndex=0;pageIndex<=50000;pageIndex++)
        {
            var raw=await GetAsync($"/{state.Domain}/sync?page_size=200&cursor="+Uri.EscapeDataString(state.Cursor)).ConfigureAwait(false);
            if(ListSyncProtocol.Reset(raw))throw new ListResetException();
            // Sessions deltas use protocol 2 and friends deltas use protocol 1.
            ListSyncProtocol.Require(raw.GetProperty("protocol").GetInt32()==(state.Domain=="sessions"?2:1),"delta protocol");
            string to=ListSyncProtocol.String(raw,"revision");ListSyncProtocol.Require(ListSyncProtocol.Revision(to)>=ListSyncProtocol.Revision(state.AppliedRevision)&&(boundary is null||boundary==to),"delta window revision");boundary=to;
            bool more=ListSyncProtocol.Bool(raw,"has_more");string next=ListSyncProtocol.String(raw,"next_cursor");ListSyncProtocol.Require(next.Length>0&&(!more||cursors.Add(next)),"non-advancing delta page");
            var changes=raw.GetProperty("changes");ListSyncProtocol.Require(changes.ValueKind==JsonValueKind.Array&&changes.GetArrayLength()<=200,"delta changes");
            // The builders are created only for non-empty pages, so an empty page leaves the rows
            // and DataVersion unchanged.
            var rows=changes.GetArrayLength()==0?null:state.Rows.ToBuilder();var deletes=changes.GetArrayLength()==0?null:state.Deletions.ToBuilder();
            ListSyncProtocol.Require(!more||changes.GetArrayLength()>0,"empty intermediate delta");
            var seen=new HashSet<string>(StringComparer.Ordinal);BigInteger lastRevision=ListSyncProtocol.Revision("0");string lastId="";
            // Changes must be strictly ordered by (revision, id) and lie between the applied
            // revision and the window revision.
            foreach(var change in changes.EnumerateArray())
            {var id=ListSyncProtocol.Id(change,state.Domain);var revision=ListSyncProtocol.Revision(ListSyncProtocol.String(change,"revision"));ListSyncProtocol.Require(seen.Add(id)&&(revision>lastRevision||(revision==lastRevision&&string.CompareOrdinal(id,lastId)>0)),"unordered/duplicate delta");lastRevision=revision;lastId=id;ListSyncProtocol.Require(revision>=ListSyncProtocol.Revision(state.AppliedRevision)&&revision<=ListSyncProtocol.Revision(to),"change revision outside window");
                string operation=ListSyncProtocol.String(change,"operation");if(state.Domain=="sessions"&&operation=="delete")ListSyncProtocol.DeletedThroughSeq(change);
                // A delete moves the row into Deletions, and an upsert does the reverse, so each
                // ID appears in at most one of the two maps.
                if(operation=="delete"){rows!.Remove(id);deletes![id]=change.Clone();}
                else{ListSyncProtocol.Require(operation=="upsert","delta operation");var row=change.GetProperty(state.Domain=="friends"?"friend":"session");ListSyncProtocol.ValidateItem(row,state.Domain);ListSyncProtocol.Require(ListSyncProtocol.Id(row,state.Domain)==id,"upsert identity mismatch");rows![id]=row.Clone();deletes!.Remove(id);}}
            ListSyncProtocol.Require(rows is null||rows.Count<=50000,"delta list bound");
            string unread=state.UnreadRevision,total=state.TotalUnread!;
            // The unread revision never moves backwards. For example, if the stored value is 12
            // and the page says 10, both 12 and its total are kept.
            if(state.Domain=="sessions")
            {string ur=ListSyncProtocol.String(raw,"unread_revision"),tu=ListSyncProtocol.String(raw,"total_unread");_=ListSyncProtocol.Revision(tu);ListSyncProtocol.Require(ListSyncProtocol.Revision(ur)>=ListSyncProtocol.Revision(to),"unread revision precedes window");if(ListSyncProtocol.Revision(ur)>=ListSyncProtocol.Revision(unread)){unread=ur;total=tu;}}
            var copied=changes.EnumerateArray().Select(x=>x.Clone()).ToArray();
            var next_state=state with{Cursor=next,DeltaCaughtUp=!more,AppliedRevision=more?state.AppliedRevision:to,UnreadRevision=unread,TotalUnread=total,Version=state.Version+1,BaseDataVersion=state.DataVersion,DataVersion=rows is null?state.DataVersion:state.Version+1,Changes=copied};
            if(rows is not null)next_state=next_state with{Rows=rows.ToImmutable(),Deletions=deletes!.ToImmutable()};
            string consumed=state.Cursor;state=Commit(next_state,copied);
            // The observer receives the cursor this page consumed, after the page has been
            // committed.
            if(_transport is IListSyncCommitObserver observer){Store.Check(_token);observer.Committed(_session(),state.Domain,consumed,raw,_token);}
            StatePublished?.Invoke(state);if(!more)return state;
        }
        throw new InvalidDataException("List delta page bound exceeded");
    }
    /// <summary>
    /// The state is persisted before memory is updated. A commit without changes (snapshot or
    /// legacy) closes the preview. Delta changes add exclusions, and the filtered cache is dropped
    /// only if a visible row becomes hidden.
    /// </summary>
    private ListSyncState Commit(ListSyncState state,IReadOnlyList<JsonElement>? changes=null)
    {
        Store.Save(state,_token,changes);
        lock(_gate)
        {
            _states[state.Domain]=state;
            if(state.Domain=="sessions")
            {
                if(changes is null){_previewClosed=true;_previewRows=[];_visiblePreviewRows=null;_previewExclusions.Clear();}
                else if(!_previewClosed)
                {
                    foreach(var row in changes)_previewExclusions.Add(ListSyncProtocol.Id(row,"sessions"));
                    if(_visiblePreviewRows?.Any(row=>_previewExclusions.Contains(ListSyncProtocol.Id(row,"sessions")))==true)_visiblePreviewRows=null;
                }
            }
        }
        return state;
    }
    /// <summary>
    /// If previously known IDs are missing, the whole list is read a second time. The deletions are
    /// accepted only when both reads return the same ID set.
    /// </summary>
    private async Task<ListSyncState> LegacyAsync(string domain,ListSyncState? previous)
    {
        var items=await ReadLegacyAsync(domain).ConfigureAwait(false);
        if(previous is not null&&previous.Rows.Keys.Any(id=>!items.ContainsKey(id)))
        {var confirm=await ReadLegacyAsync(domain).ConfigureAwait(false);ListSyncProtocol.Require(items.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(confirm.Keys),"unstable legacy deletion confirmation");items=confirm;}
        return Commit(new(){Domain=domain,Legacy=true,Items=items.Values.ToList(),Version=(previous?.Version??0)+1,DataVersion=(previous?.Version??0)+1},null);
    }
    /// <summary>
    /// Pages of 100 must keep the same total and echo the page number, and the final ID count must
    /// equal that total. Sessions may exceed the page size, and may repeat an ID when both copies
    /// are pinned, in which case the first copy is kept.
    /// </summary>
    private async Task<Dictionary<string,JsonElement>> ReadLegacyAsync(string domain)
    {
        var items=new Dictionary<string,JsonElement>(StringComparer.Ordinal);int? total=null;
        for(int pages=1,page=1;pages<=50001;pages++,page++)
        {
            var raw=await GetAsync($"/{domain}?page={page}&page_size=100").ConfigureAwait(false);
            int reported=raw.GetProperty("total").GetInt32(),size=raw.GetProperty("page_size").GetInt32();ListSyncProtocol.Require(reported>=0&&reported<=50000&&(total is null||reported==total)&&size is >=1 and<=100&&raw.GetProperty("page").GetInt32()==page,"unstable legacy pagination");total=reported;
            var rows=raw.GetProperty("list");ListSyncProtocol.Require(rows.ValueKind==JsonValueKind.Array&&(domain=="sessions"||rows.GetArrayLength()<=size),"legacy list");
            int added=0;foreach(var row in rows.EnumerateArray()){var id=ListSyncProtocol.Id(row,domain);if(items.TryAdd(id,row.Clone()))added++;else ListSyncProtocol.Require(domain=="sessions"&&ListSyncProtocol.Bool(row,"is_pinned")&&ListSyncProtocol.Bool(items[id],"is_pinned"),"duplicate legacy ID");}
            // Without has_more, the page arithmetic decides. For example, page 3 with size 100 and
            // a reported total of 250 gives 300<250, which is false, so paging stops.
            bool more=domain=="sessions"?SessionService.ParseSessionsPage(raw,_session().ApiBaseUrl,page,size).HasMore:raw.TryGetProperty("has_more",out var mp)?mp.GetBoolean():page*size<reported;
            if(!more){ListSyncProtocol.Require(items.Count==reported,"incomplete legacy list");return items;}
            ListSyncProtocol.Require(added>0&&items.Count<reported,"non-advancing legacy list");
        }
        throw new InvalidDataException("Legacy list bounds exceeded");
    }
    /// <summary>
    /// Interlocked makes repeated calls no-ops. Running flights and the preview task are awaited
    /// before the transport and token source are disposed.
    /// </summary>
    public void Dispose()
    {
        if(Interlocked.Exchange(ref _disposed,1)!=0)return;
        Store.Dispose();
        _lifetime.Cancel();
        Task[] pending;lock(_gate)pending=_flights.Values.Select(x=>x.Task).Append(_sessionPreview).OfType<Task>().ToArray();
        _=ReleaseResourcesAsync(pending);
    }
    private async Task ReleaseResourcesAsync(Task[] pending)
    {
        try{await Task.WhenAll(pending).ConfigureAwait(false);}catch(Exception){}
        finally{if(_ownsTransport)(_transport as IDisposable)?.Dispose();_lifetime.Dispose();}
    }

    /// <summary>
    /// Thrown when the server signals a reset, and caught by SyncAsync to rebuild from a snapshot.
    /// </summary>
    private sealed class ListResetException:Exception;
    private int _disposed;
}

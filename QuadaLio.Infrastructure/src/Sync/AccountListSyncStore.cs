/*
 * Keeps one account's synced lists in a per-account SQLite file: each domain's metadata goes in
 * lists, each live entity in list_rows and each tombstone in list_deletions, and every payload is
 * stored beside its SHA-256 checksum. Read rebuilds a ListSyncState and rejects any mismatch in
 * checksum, identity, count or baseline. Save either rewrites a domain whole or applies a batch of
 * changes, in one transaction. Stores on the same database path share a lease, and constructing a
 * new store bumps its generation. Older instances then become stale, so their Check calls throw
 * and their pending saves never commit.
 */
using System.Collections.Concurrent; using System.Collections.Immutable; using System.Security.Cryptography; using System.Text; using System.Text.Json; using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Sync; using Microsoft.Data.Sqlite; namespace QuadaLio.Infrastructure.Sync;
/// <summary>
/// Shared by all stores on one path. Generation counts constructions, Gate guards Generation and
/// the dispose state, and StorageGate serializes whole reads and saves across those stores.
/// </summary>
public sealed class AccountListSyncStore:IDisposable { private sealed class Lease { public long Generation; public readonly object Gate=new(),StorageGate=new(); }
 /// <summary>
 /// Keyed by DatabasePath, and entries are never removed, so a lease outlives its stores and its
 /// generation keeps rising.
 /// </summary>
 private static readonly ConcurrentDictionary<string,Lease> Leases=new(); private readonly Lease _lease; private readonly long _generation; private bool _disposed,_initialized;
 /// <summary>
 /// False once this instance is disposed or once a later store for the same path has been
 /// constructed.
 /// </summary>
 public string DatabasePath{get;} public string AccountKey{get;} public bool IsCurrent{get{lock(_lease.Gate)return !_disposed&&_lease.Generation==_generation;}}
 public static string GetAccountKey(LoginSession session){var origin=string.IsNullOrWhiteSpace(session.BootstrapApiBaseUrl)?session.ApiBaseUrl:session.BootstrapApiBaseUrl;return ListSyncProtocol.Digest(origin.TrimEnd('/'),session.UserId);}
 /// <summary>
 /// The generation is taken under Gate, so two stores constructed at once get distinct numbers and
 /// only the higher one stays current.
 /// </summary>
 public AccountListSyncStore(LoginSession session,string? directory=null){AccountKey=GetAccountKey(session);directory??=Path.Combine(QuadaLio.Shared.AppRuntimePaths.AppDataDirectory,"list-sync-v1");DatabasePath=Path.Combine(directory,AccountKey+".sqlite3");_lease=Leases.GetOrAdd(DatabasePath,_=>new());lock(_lease.Gate)_generation=++_lease.Generation;}
 /// <summary>
 /// A stale store is reported as cancellation, so callers handle a superseded login the same way as
 /// a cancelled token.
 /// </summary>
 public void Check(CancellationToken token){token.ThrowIfCancellationRequested();if(!IsCurrent)throw new OperationCanceledException("Stale list-sync login generation",token);}
 /// <summary>
 /// Returns null when the domain has no metadata row. Rows are read in id order, and each must
 /// match its checksum and the id derived from its own JSON. The stored count must lie in 0..50000
 /// before it is used as the list capacity.
 /// </summary>
 public ListSyncState? Read(string domain,CancellationToken token){lock(_lease.StorageGate){Check(token);using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT payload, checksum, item_count FROM lists WHERE domain=$domain";cmd.Parameters.AddWithValue("$domain",domain);using var r=cmd.ExecuteReader();if(!r.Read())return null;var payload=r.GetString(0);ListSyncProtocol.Require(Checksum(payload)==r.GetString(1),"local checksum mismatch");var state=JsonSerializer.Deserialize<ListSyncState>(payload)??throw new InvalidDataException("Missing list metadata");var expected=r.GetInt32(2);ListSyncProtocol.Require(expected>=0&&expected<=50000,"invalid local row count");r.Close();using var rows=c.CreateCommand();rows.CommandText="SELECT id,payload,checksum FROM list_rows WHERE domain=$domain ORDER BY id";rows.Parameters.AddWithValue("$domain",domain);using var rr=rows.ExecuteReader();var items=new List<JsonElement>(expected);while(rr.Read()){Check(token);var json=rr.GetString(1);ListSyncProtocol.Require(Checksum(json)==rr.GetString(2),"local row checksum mismatch");var item=JsonSerializer.Deserialize<JsonElement>(json);ListSyncProtocol.Require(rr.GetString(0)==ListSyncProtocol.Id(item,domain),"local primary key mismatch");items.Add(item);}
        // A mismatch here means rows were added or lost outside Save.
        ListSyncProtocol.Require(expected==items.Count,"incomplete local list");state=state with{Items=items};rr.Close();
        using var deletionCommand=c.CreateCommand();deletionCommand.CommandText="SELECT id,payload,checksum FROM list_deletions WHERE domain=$domain";deletionCommand.Parameters.AddWithValue("$domain",domain);using var deletionReader=deletionCommand.ExecuteReader();var deletions=ImmutableDictionary.CreateBuilder<string,JsonElement>(StringComparer.Ordinal);
        // DeletedThroughSeq's return value is discarded here. The (domain, id) primary key keeps
        // ids unique, so the builder's Add never sees a repeat.
        while(deletionReader.Read()){Check(token);var json=deletionReader.GetString(1);ListSyncProtocol.Require(Checksum(json)==deletionReader.GetString(2),"local deletion checksum");var deletion=JsonSerializer.Deserialize<JsonElement>(json);ListSyncProtocol.Require(deletionReader.GetString(0)==ListSyncProtocol.Id(deletion,domain),"local deletion identity");ListSyncProtocol.DeletedThroughSeq(deletion);deletions.Add(deletionReader.GetString(0),deletion);}
        state=state with{Deletions=deletions.ToImmutable()};
        // A baseline is accepted only if it belongs to this domain and is either legacy or
        // finished bootstrapping. A non-legacy state also needs a cursor, and item ids must be
        // distinct.
        ListSyncProtocol.Require(state.Domain==domain&&(state.Legacy||state.BootstrapComplete),"invalid local baseline");ListSyncProtocol.Require(state.Legacy||!string.IsNullOrEmpty(state.Cursor),"missing local cursor");ListSyncProtocol.Revision(state.AppliedRevision);ListSyncProtocol.Revision(state.UnreadRevision);foreach(var item in state.Items)ListSyncProtocol.ValidateItem(item,domain);ListSyncProtocol.Require(state.Items.Select(x=>ListSyncProtocol.Id(x,domain)).Distinct().Count()==state.Items.Count,"duplicate local entity");return state;}}
 /// <summary>
 /// Metadata is serialized with Items emptied because items live in list_rows. It and its checksum
 /// are computed before the lock is taken.
 /// </summary>
 public void Save(ListSyncState state,CancellationToken token,IReadOnlyList<JsonElement>? changes=null){var metadataJson=JsonSerializer.Serialize(state with{Items=new List<JsonElement>()});var metadataChecksum=Checksum(metadataJson);lock(_lease.StorageGate){Check(token);using var c=Open();using var t=c.BeginTransaction();
        // Each call keeps an id in at most one of list_rows and list_deletions. A live write
        // removes any tombstone, while a deletion removes the live row and stores the tombstone.
        void WriteRow(JsonElement item,bool deleted)
        {
            Check(token);
            using var insert=c.CreateCommand();insert.Transaction=t;insert.Parameters.AddWithValue("$domain",state.Domain);insert.Parameters.AddWithValue("$id",ListSyncProtocol.Id(item,state.Domain));
            if(deleted)insert.CommandText="DELETE FROM list_rows WHERE domain=$domain AND id=$id";
            else{var payload=item.GetRawText();insert.CommandText="INSERT INTO list_rows VALUES($domain,$id,$payload,$checksum) ON CONFLICT(domain,id) DO UPDATE SET payload=excluded.payload,checksum=excluded.checksum";insert.Parameters.AddWithValue("$payload",payload);insert.Parameters.AddWithValue("$checksum",Checksum(payload));}
            insert.ExecuteNonQuery();
            using var deletion=c.CreateCommand();deletion.Transaction=t;deletion.Parameters.AddWithValue("$domain",state.Domain);deletion.Parameters.AddWithValue("$id",ListSyncProtocol.Id(item,state.Domain));
            if(deleted){var payload=item.GetRawText();deletion.CommandText="INSERT INTO list_deletions VALUES($domain,$id,$payload,$checksum) ON CONFLICT(domain,id) DO UPDATE SET payload=excluded.payload,checksum=excluded.checksum";deletion.Parameters.AddWithValue("$payload",payload);deletion.Parameters.AddWithValue("$checksum",Checksum(payload));}
            else deletion.CommandText="DELETE FROM list_deletions WHERE domain=$domain AND id=$id";
            deletion.ExecuteNonQuery();
        }
        // With no changes, the domain's rows and tombstones are purged and rewritten from state,
        // tombstones first. Otherwise only the listed changes are applied on top of what is
        // stored.
        if(changes==null){using(var purge=c.CreateCommand()){purge.Transaction=t;purge.CommandText="DELETE FROM list_rows WHERE domain=$domain; DELETE FROM list_deletions WHERE domain=$domain;";purge.Parameters.AddWithValue("$domain",state.Domain);purge.ExecuteNonQuery();}foreach(var deletion in state.Deletions.Values)WriteRow(deletion,true);foreach(var item in state.Items)WriteRow(item,false);}
        else foreach(var change in changes){var deleted=ListSyncProtocol.String(change,"operation")=="delete";WriteRow(deleted?change:change.GetProperty(state.Domain=="friends"?"friend":"session"),deleted);}
        // item_count comes from state.ItemCount, which Read later compares with the rows it
        // actually finds.
        using var update=c.CreateCommand();update.Transaction=t;update.CommandText="INSERT INTO lists VALUES($domain,$payload,$checksum,$count) ON CONFLICT(domain) DO UPDATE SET payload=excluded.payload, checksum=excluded.checksum,item_count=excluded.item_count";
        update.Parameters.AddWithValue("$domain",state.Domain);update.Parameters.AddWithValue("$payload",metadataJson);update.Parameters.AddWithValue("$checksum",metadataChecksum);update.Parameters.AddWithValue("$count",state.ItemCount);update.ExecuteNonQuery();
        // Commit happens under Gate after a final Check. A store superseded during the save
        // therefore throws instead of committing, and disposing the uncommitted transaction rolls
        // it back.
        lock(_lease.Gate){Check(token);t.Commit();}}}
 /// <summary>
 /// Pooling is off, so each call opens its own connection. synchronous is a per-connection setting,
 /// so it is applied on every open.
 /// </summary>
 private SqliteConnection Open(){Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,Pooling=false}.ToString());c.Open();using var pragma=c.CreateCommand();pragma.CommandText="PRAGMA synchronous=FULL;";pragma.ExecuteNonQuery();
    // WAL mode is recorded in the database file. The schema is created on the first open of each
    // instance.
    if(!_initialized){pragma.CommandText="PRAGMA journal_mode=WAL;\nCREATE TABLE IF NOT EXISTS lists(domain TEXT PRIMARY KEY, payload TEXT NOT NULL, checksum TEXT NOT NULL, item_count INTEGER NOT NULL);\nCREATE TABLE IF NOT EXISTS list_rows(domain TEXT NOT NULL, id TEXT NOT NULL, payload TEXT NOT NULL, checksum TEXT NOT NULL,\n    PRIMARY KEY(domain, id));\nCREATE TABLE IF NOT EXISTS list_deletions(domain TEXT NOT NULL, id TEXT NOT NULL, payload TEXT NOT NULL, checksum TEXT NOT NULL,\n    PRIMARY KEY(domain, id));";pragma.ExecuteNonQuery();_initialized=true;}return c;}
 /// <summary>
 /// Uppercase hex of SHA-256 over the UTF-8 bytes, 64 characters long.
 /// </summary>
 private static string Checksum(string payload)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
 /// <summary>
 /// Only marks this instance stale; the lease entry and its generation are left unchanged.
 /// </summary>
 public void Dispose(){lock(_lease.Gate)_disposed=true;}
}

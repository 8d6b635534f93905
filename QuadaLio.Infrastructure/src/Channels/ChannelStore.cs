/*
 * Persists one JSON snapshot per channel in a per-account SQLite file, storing a SHA-256 checksum
 * beside each payload and verifying it on read. Stores opened for the same database path share a
 * static Lease. Each constructor bumps the lease generation, so any older store for that path
 * becomes stale, and its Read, Save and Erase throw OperationCanceledException through Check. All
 * database work runs under the lease lock, and each call opens and closes its own unpooled
 * connection.
 */
using System.Security.Cryptography;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Shared;
using Microsoft.Data.Sqlite;

namespace QuadaLio.Infrastructure.Channels;

public sealed class ChannelStore : IDisposable
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lease> Leases=new();
    private readonly Lease _lease;
    /// <summary>
    /// The generation this instance took at construction, which Check compares with the lease's
    /// current one.
    /// </summary>
    private readonly long _generation;
    private bool _disposed;
    public string DatabasePath { get; }
    public string AccountKey { get; }
    public static string Key(LoginSession session)=>Digest(string.Join('\n',session.BootstrapEntryUrl,string.IsNullOrEmpty(session.BootstrapApiBaseUrl)?session.ApiBaseUrl.TrimEnd('/'):session.BootstrapApiBaseUrl.TrimEnd('/'),session.UserId));
    public ChannelStore(LoginSession session,string? directory=null)
    {
        AccountKey=Key(session);
        DatabasePath=Path.Combine(directory??Path.Combine(AppRuntimePaths.AppDataDirectory,"channels-v1"),AccountKey+".sqlite3");
        _lease=Leases.GetOrAdd(DatabasePath,_=>new Lease());
        // Incrementing under the lock makes this instance the current one for the path.
        lock(_lease.Gate)_generation=++_lease.Generation;
    }
    public void Check(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Fails after Dispose, or once a newer store has been created for the same path.
        lock(_lease.Gate)if(_disposed||_lease.Generation!=_generation)throw new OperationCanceledException("Stale channel account",token);
    }
    public ChannelReplica? Read(string cid,CancellationToken token)
    {
        lock(_lease.Gate){Check(token);
        using var connection=Open();using var command=connection.CreateCommand();command.CommandText="SELECT payload,checksum FROM channel_replica WHERE cid=$cid";
        command.Parameters.AddWithValue("$cid",cid);using var reader=command.ExecuteReader();if(!reader.Read())return null;
        // A row whose checksum doesn't match its payload is rejected.
        var payload=reader.GetString(0);ChannelProtocol.Require(Digest(payload)==reader.GetString(1),"频道缓存校验失败");
        // The replica must belong to the requested cid and hold at most 500 messages, which is the
        // cap Save applies.
        var replica=JsonSerializer.Deserialize<ChannelReplica>(payload,ChannelProtocol.Json)!;ChannelProtocol.Require(replica.ChannelId==cid&&replica.Messages.Length<=500,"频道数据不完整，请重新加载");
        // Each part is re-validated through ChannelProtocol, so a row that fails these checks
        // throws instead of being returned.
        ChannelProtocol.Validate(replica.Subscription,cid,replica.Subscription.UserId,true);ChannelProtocol.Seq(replica.EventSeq);ChannelProtocol.Seq(replica.PostSeq);ChannelProtocol.Merge([],replica.Messages,cid);
        if(replica.Pending is{} p)if(p.MsgType==1)ChannelProtocol.ValidateText(p.Text);else ChannelProtocol.ValidateAttachment(p.MsgType,p.Text);
        return replica;}
    }
    public void Save(ChannelReplica state,CancellationToken token)
    {
        // Serialised outside the lock, keeping only the last 500 messages. For example, 620
        // messages saves messages 121 to 620.
        var payload=JsonSerializer.Serialize(state with{Messages=state.Messages.TakeLast(500).ToArray()},ChannelProtocol.Json);
        lock(_lease.Gate){Check(token);
        using var connection=Open();using var transaction=connection.BeginTransaction();
        using var command=connection.CreateCommand();command.Transaction=transaction;
        command.CommandText="INSERT INTO channel_replica VALUES($cid,$payload,$checksum) ON CONFLICT(cid) DO UPDATE SET payload=excluded.payload,checksum=excluded.checksum";
        command.Parameters.AddWithValue("$cid",state.ChannelId);command.Parameters.AddWithValue("$payload",payload);command.Parameters.AddWithValue("$checksum",Digest(payload));command.ExecuteNonQuery();
        // Checking again before commit means a store that went stale during the write disposes the
        // transaction uncommitted, so SQLite rolls it back.
        Check(token);transaction.Commit();}
    }
    public void Erase(string cid,CancellationToken token)
    {
        lock(_lease.Gate){Check(token);
        using var connection=Open();using var command=connection.CreateCommand();command.CommandText="DELETE FROM channel_replica WHERE cid=$cid";command.Parameters.AddWithValue("$cid",cid);command.ExecuteNonQuery();}
    }
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,Pooling=false}.ToString());
        // Every open sets WAL with full sync and creates the table if it doesn't exist yet.
        try{connection.Open();using var command=connection.CreateCommand();command.CommandText="PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; CREATE TABLE IF NOT EXISTS channel_replica(cid TEXT PRIMARY KEY,payload TEXT NOT NULL,checksum TEXT NOT NULL)";command.ExecuteNonQuery();
        return connection;}catch{connection.Dispose();throw;}
    }
    private static string Digest(string value)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Only marks the store stale. Connections are opened per call, so nothing else is held.
    /// </summary>
    public void Dispose(){lock(_lease.Gate)_disposed=true;}
    private sealed class Lease{public long Generation;public readonly object Gate=new();}
}

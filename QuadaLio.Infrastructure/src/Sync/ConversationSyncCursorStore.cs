/*
 * Persists per-user, per-device sync cursors in im-local.db under the app data directory. It
 * stores the last message sequence reached for each conversation, keyed by chat type and target
 * id, and one session manifest cursor string. Every public method waits on a single SemaphoreSlim,
 * creates the schema on first use and opens a fresh connection for its one statement, so calls on
 * one instance run one at a time. Invalid arguments short-circuit: reads return 0 or an empty
 * string, and writes do nothing.
 */
using System.Globalization;using QuadaLio.Infrastructure.Auth;using QuadaLio.Shared;using Microsoft.Data.Sqlite;
namespace QuadaLio.Infrastructure.Sync;public sealed class ConversationSyncCursorStore{private readonly string _databasePath;private bool _initialized;private readonly SemaphoreSlim _gate=new(1,1);
/// <summary>
/// Only the directory is created here; the database file and its tables wait for the first call.
/// </summary>
public ConversationSyncCursorStore(){var dir=AppRuntimePaths.AppDataDirectory;Directory.CreateDirectory(dir);_databasePath=Path.Combine(dir,"im-local.db");}
/// <summary>
/// Returns 0 for a null session, a blank target or no stored row.
/// </summary>
public async Task<long> GetLastSeqAsync(LoginSession session,int chatType,string targetId,CancellationToken cancellationToken){if(session is null||string.IsNullOrWhiteSpace(targetId))return 0;await _gate.WaitAsync(cancellationToken);try{await EnsureInitializedAsync(cancellationToken);await using var conn=CreateConnection();await conn.OpenAsync(cancellationToken);await using var cmd=conn.CreateCommand();cmd.CommandText="SELECT last_seq\nFROM conversation_sync_cursors\nWHERE user_id = $user_id\n  AND device_id = $device_id\n  AND chat_type = $chat_type\n  AND target_id = $target_id\nLIMIT 1;";cmd.Parameters.AddWithValue("$user_id",session.UserId);cmd.Parameters.AddWithValue("$device_id",session.DeviceId);cmd.Parameters.AddWithValue("$chat_type",chatType);cmd.Parameters.AddWithValue("$target_id",targetId);var result=await cmd.ExecuteScalarAsync(cancellationToken);return result is null or DBNull?0:Convert.ToInt64(result,CultureInfo.InvariantCulture);}finally{_gate.Release();}}
/// <summary>
/// The cursor only moves forward: with 120 stored, an upsert of 100 keeps 120 while 150 replaces
/// it. An empty conversation id never overwrites a stored one, and updated_at is refreshed in Unix
/// seconds even when last_seq is kept. Chat types and sequences of zero or less are ignored.
/// </summary>
public async Task UpsertLastSeqAsync(LoginSession session,int chatType,string targetId,string conversationId,long lastSeq,CancellationToken cancellationToken){if(session is null||chatType<=0||string.IsNullOrWhiteSpace(targetId)||lastSeq<=0)return;await _gate.WaitAsync(cancellationToken);try{await EnsureInitializedAsync(cancellationToken);await using var conn=CreateConnection();await conn.OpenAsync(cancellationToken);await using var cmd=conn.CreateCommand();cmd.CommandText="INSERT INTO conversation_sync_cursors\n(\n    user_id,\n    device_id,\n    chat_type,\n    target_id,\n    conversation_id,\n    last_seq,\n    updated_at\n)\nVALUES\n(\n    $user_id,\n    $device_id,\n    $chat_type,\n    $target_id,\n    $conversation_id,\n    $last_seq,\n    $updated_at\n)\nON CONFLICT(user_id, device_id, chat_type, target_id)\nDO UPDATE SET\n    conversation_id = CASE\n        WHEN excluded.conversation_id <> '' THEN excluded.conversation_id\n        ELSE conversation_sync_cursors.conversation_id\n    END,\n    last_seq = CASE\n        WHEN excluded.last_seq > conversation_sync_cursors.last_seq THEN excluded.last_seq\n        ELSE conversation_sync_cursors.last_seq\n    END,\n    updated_at = excluded.updated_at;";cmd.Parameters.AddWithValue("$user_id",session.UserId);cmd.Parameters.AddWithValue("$device_id",session.DeviceId);cmd.Parameters.AddWithValue("$chat_type",chatType);cmd.Parameters.AddWithValue("$target_id",targetId);cmd.Parameters.AddWithValue("$conversation_id",conversationId??string.Empty);cmd.Parameters.AddWithValue("$last_seq",lastSeq);cmd.Parameters.AddWithValue("$updated_at",DateTimeOffset.UtcNow.ToUnixTimeSeconds());await cmd.ExecuteNonQueryAsync(cancellationToken);}finally{_gate.Release();}}
/// <summary>
/// An empty string stands for both a null session and no stored cursor.
/// </summary>
public async Task<string> GetSessionManifestCursorAsync(LoginSession session,CancellationToken cancellationToken){if(session is null)return string.Empty;await _gate.WaitAsync(cancellationToken);try{await EnsureInitializedAsync(cancellationToken);await using var conn=CreateConnection();await conn.OpenAsync(cancellationToken);await using var cmd=conn.CreateCommand();cmd.CommandText="SELECT cursor\nFROM session_manifest_sync_cursors\nWHERE user_id = $user_id AND device_id = $device_id\nLIMIT 1;";cmd.Parameters.AddWithValue("$user_id",session.UserId);cmd.Parameters.AddWithValue("$device_id",session.DeviceId);var result=await cmd.ExecuteScalarAsync(cancellationToken);return result is null or DBNull?string.Empty:Convert.ToString(result,CultureInfo.InvariantCulture)??string.Empty;}finally{_gate.Release();}}
/// <summary>
/// Unlike last_seq, this overwrites unconditionally. The cursor is trimmed, and a blank one is
/// ignored rather than clearing the row, which ClearSessionManifestCursorAsync does.
/// </summary>
public async Task UpsertSessionManifestCursorAsync(LoginSession session,string cursor,CancellationToken cancellationToken){if(session is null||string.IsNullOrWhiteSpace(cursor))return;await _gate.WaitAsync(cancellationToken);try{await EnsureInitializedAsync(cancellationToken);await using var conn=CreateConnection();await conn.OpenAsync(cancellationToken);await using var cmd=conn.CreateCommand();cmd.CommandText="INSERT INTO session_manifest_sync_cursors(user_id, device_id, cursor, updated_at)\nVALUES($user_id, $device_id, $cursor, $updated_at)\nON CONFLICT(user_id, device_id)\nDO UPDATE SET cursor = excluded.cursor, updated_at = excluded.updated_at;";cmd.Parameters.AddWithValue("$user_id",session.UserId);cmd.Parameters.AddWithValue("$device_id",session.DeviceId);cmd.Parameters.AddWithValue("$cursor",cursor.Trim());cmd.Parameters.AddWithValue("$updated_at",DateTimeOffset.UtcNow.ToUnixTimeSeconds());await cmd.ExecuteNonQueryAsync(cancellationToken);}finally{_gate.Release();}}
/// <summary>
/// After this, the next GetSessionManifestCursorAsync returns an empty string.
/// </summary>
public async Task ClearSessionManifestCursorAsync(LoginSession session,CancellationToken cancellationToken){if(session is null)return;await _gate.WaitAsync(cancellationToken);try{await EnsureInitializedAsync(cancellationToken);await using var conn=CreateConnection();await conn.OpenAsync(cancellationToken);await using var cmd=conn.CreateCommand();cmd.CommandText="DELETE FROM session_manifest_sync_cursors WHERE user_id = $user_id AND device_id = $device_id;";cmd.Parameters.AddWithValue("$user_id",session.UserId);cmd.Parameters.AddWithValue("$device_id",session.DeviceId);await cmd.ExecuteNonQueryAsync(cancellationToken);}finally{_gate.Release();}}
/// <summary>
/// Runs only under _gate, so just one caller creates the tables. WAL mode is recorded in the
/// database file and carries over to later connections. The index orders each user's and device's
/// cursors by updated_at, newest first.
/// </summary>
private async Task EnsureInitializedAsync(CancellationToken cancellationToken){if(_initialized)return;await using var conn=CreateConnection();await conn.OpenAsync(cancellationToken);await using(var cmd=conn.CreateCommand()){cmd.CommandText="PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";await cmd.ExecuteNonQueryAsync(cancellationToken);}await using(var cmd=conn.CreateCommand()){cmd.CommandText="CREATE TABLE IF NOT EXISTS conversation_sync_cursors\n(\n    user_id TEXT NOT NULL,\n    device_id TEXT NOT NULL,\n    chat_type INTEGER NOT NULL,\n    target_id TEXT NOT NULL,\n    conversation_id TEXT NOT NULL DEFAULT '',\n    last_seq INTEGER NOT NULL DEFAULT 0,\n    updated_at INTEGER NOT NULL DEFAULT 0,\n    PRIMARY KEY (user_id, device_id, chat_type, target_id)\n);\nCREATE INDEX IF NOT EXISTS idx_conversation_sync_cursors_updated\n    ON conversation_sync_cursors(user_id, device_id, updated_at DESC);\nCREATE TABLE IF NOT EXISTS session_manifest_sync_cursors\n(\n    user_id TEXT NOT NULL,\n    device_id TEXT NOT NULL,\n    cursor TEXT NOT NULL,\n    updated_at INTEGER NOT NULL DEFAULT 0,\n    PRIMARY KEY (user_id, device_id)\n);";await cmd.ExecuteNonQueryAsync(cancellationToken);}_initialized=true;}
/// <summary>
/// ReadWriteCreate creates the file when it is missing, and the shared cache lets connections to
/// this path within the process share one cache.
/// </summary>
private SqliteConnection CreateConnection()=>new(new SqliteConnectionStringBuilder{DataSource=_databasePath,Mode=SqliteOpenMode.ReadWriteCreate,Cache=SqliteCacheMode.Shared}.ToString());}

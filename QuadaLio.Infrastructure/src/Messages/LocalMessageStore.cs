/*
 * Keeps a per-user, per-device SQLite cache of chat messages, a pending-send outbox and
 * checkpoints for repairing private chat history, all in one database file. All database work of
 * one instance runs one call at a time: each public method waits on a single semaphore, lazily
 * creates the schema, opens a fresh connection and disposes it before releasing the semaphore.
 * Message writes go through UpsertCoreAsync, which resolves the conversation target and a row key,
 * removes alias rows for the same message and merges with any existing row. Each touched
 * conversation is then trimmed to its newest 2000 rows. Message reads drop rows that
 * ConversationClearStore.Allows rejects and return the rest oldest first, while outbox reads keep
 * held text items apart from the normal send queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Realtime;

namespace QuadaLio.Infrastructure.Messages;
public sealed class LocalMessageStore
{
    /// <summary>
    /// Resolved to an absolute path once in the constructor, so a relative path is fixed against
    /// the working directory at construction time and not at each open.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Binary semaphore around all database work of this instance, including the lazy schema setup,
    /// so _initialized is only read and written while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after all three schema batches succeed; if any of them throws, the next call runs
    /// the whole idempotent setup again.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Uses im-local.db under the shared app data directory.
    /// </summary>
    public LocalMessageStore()
        : this(System.IO.Path.Combine(QuadaLio.Shared.AppRuntimePaths.AppDataDirectory, "im-local.db")) { }

    /// <summary>
    /// A blank path is rejected at once. The parent directory is created here, so the first open
    /// with ReadWriteCreate only has to create the file itself.
    /// </summary>
    public LocalMessageStore(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("A database path is required", nameof(databasePath));
        }

        _databasePath = System.IO.Path.GetFullPath(databasePath);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_databasePath)!);
    }

    /// <summary>
    /// Identifies one conversation for trimming; as a record struct it compares by value, so a
    /// HashSet holds each chat type and target pair once per batch.
    /// </summary>
    private readonly record struct LocalMessageConversationKey(int ChatType, string TargetId);

    /// <summary>
    /// Column list shared by GetBeforeAsync and GetLatestAsync, which append their own WHERE, ORDER
    /// BY and LIMIT. ReadMessage looks columns up by name, so their order here doesn't matter, but
    /// every column it reads must stay listed. conversation_seq_text is selected instead of the
    /// numeric column so the sequence string comes back exactly as stored.
    /// </summary>
    private const string SelectColumnsSql = """
SELECT message_id, conversation_id, conversation_seq_text, chat_type, to_id, message_type,
       from_uid, from_nickname, from_avatar, from_role, from_role_label,
       operator_uid, operator_nickname, content_text, raw_content, api_base_url,
       send_time_text, send_timestamp, is_read, is_revoked, group_info_json
FROM local_messages
""";

    /// <summary>
    /// Rows are scoped by user and device, then by conversation (chat type plus target), and
    /// message_key tells messages apart inside a conversation. conversation_seq holds the parsed
    /// number used for ordering, ranges and trimming; conversation_seq_text keeps the original
    /// string for display and alias matching. The first index matches the newest-first reads and
    /// the trim order, the second orders a user's rows by update time.
    /// </summary>
    private const string CreateTableSql = """
CREATE TABLE IF NOT EXISTS local_messages
(
    user_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    chat_type INTEGER NOT NULL,
    target_id TEXT NOT NULL,
    message_key TEXT NOT NULL,
    message_id TEXT NOT NULL DEFAULT '',
    conversation_id TEXT NOT NULL DEFAULT '',
    conversation_seq INTEGER NOT NULL DEFAULT 0,
    conversation_seq_text TEXT NOT NULL DEFAULT '',
    to_id TEXT NOT NULL DEFAULT '',
    message_type INTEGER NOT NULL DEFAULT 0,
    from_uid TEXT NOT NULL DEFAULT '',
    from_nickname TEXT NOT NULL DEFAULT '',
    from_avatar TEXT NOT NULL DEFAULT '',
    from_role INTEGER NOT NULL DEFAULT 0,
    from_role_label TEXT NOT NULL DEFAULT '',
    operator_uid TEXT NOT NULL DEFAULT '',
    operator_nickname TEXT NOT NULL DEFAULT '',
    content_text TEXT NOT NULL DEFAULT '',
    raw_content TEXT NOT NULL DEFAULT '',
    api_base_url TEXT NOT NULL DEFAULT '',
    send_time_text TEXT NOT NULL DEFAULT '',
    send_timestamp INTEGER NOT NULL DEFAULT 0,
    is_read INTEGER NOT NULL DEFAULT 0,
    is_revoked INTEGER NOT NULL DEFAULT 0,
    group_info_json TEXT NOT NULL DEFAULT '',
    updated_at INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (user_id, device_id, chat_type, target_id, message_key)
);
CREATE INDEX IF NOT EXISTS idx_local_messages_conversation
    ON local_messages(user_id, device_id, chat_type, target_id, conversation_seq DESC, send_timestamp DESC);
CREATE INDEX IF NOT EXISTS idx_local_messages_updated
    ON local_messages(user_id, device_id, updated_at DESC);
""";

    /// <summary>
    /// On a key conflict the stored row is merged, not replaced: an empty incoming avatar keeps the
    /// stored one, is_read and is_revoked never fall back from 1 to 0, and once a row is revoked a
    /// non-revoked update can't restore its content or operator fields. The closing WHERE skips the
    /// whole update when the stored raw_content is JSON with media_removed equal to 1, unless the
    /// incoming row is revoked or carries media_removed 1 too; text that isn't valid JSON counts as
    /// 0. Example: stored {"media_removed":1}, incoming non-revoked JSON without the flag, so the
    /// row stays as it was.
    /// </summary>
    private const string UpsertSql = """
INSERT INTO local_messages
(
    user_id, device_id, chat_type, target_id, message_key, message_id, conversation_id,
    conversation_seq, conversation_seq_text, to_id, message_type, from_uid, from_nickname,
    from_avatar, from_role, from_role_label, operator_uid, operator_nickname, content_text,
    raw_content, api_base_url, send_time_text, send_timestamp, is_read, is_revoked,
    group_info_json, updated_at
)
VALUES
(
    $user_id, $device_id, $chat_type, $target_id, $message_key, $message_id, $conversation_id,
    $conversation_seq, $conversation_seq_text, $to_id, $message_type, $from_uid, $from_nickname,
    $from_avatar, $from_role, $from_role_label, $operator_uid, $operator_nickname, $content_text,
    $raw_content, $api_base_url, $send_time_text, $send_timestamp, $is_read, $is_revoked,
    $group_info_json, $updated_at
)
ON CONFLICT(user_id, device_id, chat_type, target_id, message_key)
DO UPDATE SET
    message_id = excluded.message_id,
    conversation_id = excluded.conversation_id,
    conversation_seq = excluded.conversation_seq,
    conversation_seq_text = excluded.conversation_seq_text,
    to_id = excluded.to_id,
    message_type = excluded.message_type,
    from_uid = excluded.from_uid,
    from_nickname = excluded.from_nickname,
    from_avatar = CASE
        WHEN excluded.from_avatar <> '' THEN excluded.from_avatar
        ELSE local_messages.from_avatar
    END,
    from_role = excluded.from_role,
    from_role_label = excluded.from_role_label,
    operator_uid = CASE
        WHEN local_messages.is_revoked = 1 AND excluded.is_revoked = 0 THEN local_messages.operator_uid
        ELSE excluded.operator_uid
    END,
    operator_nickname = CASE
        WHEN local_messages.is_revoked = 1 AND excluded.is_revoked = 0 THEN local_messages.operator_nickname
        ELSE excluded.operator_nickname
    END,
    content_text = CASE
        WHEN local_messages.is_revoked = 1 AND excluded.is_revoked = 0 THEN local_messages.content_text
        ELSE excluded.content_text
    END,
    raw_content = CASE
        WHEN local_messages.is_revoked = 1 AND excluded.is_revoked = 0 THEN local_messages.raw_content
        ELSE excluded.raw_content
    END,
    api_base_url = excluded.api_base_url,
    send_time_text = excluded.send_time_text,
    send_timestamp = excluded.send_timestamp,
    is_read = CASE
        WHEN local_messages.is_read = 1 THEN 1
        ELSE excluded.is_read
    END,
    is_revoked = CASE
        WHEN local_messages.is_revoked = 1 THEN 1
        ELSE excluded.is_revoked
    END,
    group_info_json = excluded.group_info_json,
    updated_at = excluded.updated_at
WHERE excluded.is_revoked = 1
    OR (CASE WHEN json_valid(local_messages.raw_content)
        THEN COALESCE(json_extract(local_messages.raw_content, '$.media_removed'), 0) ELSE 0 END) <> 1
    OR (CASE WHEN json_valid(excluded.raw_content)
        THEN COALESCE(json_extract(excluded.raw_content, '$.media_removed'), 0) ELSE 0 END) = 1;
""";

    /// <summary>
    /// One row per client message id for each user and device; attempt_count and last_error are
    /// only changed by MarkOutboxAttemptAsync. The first index matches the oldest-first batch read,
    /// the second the per-conversation deletes and held-item lookups.
    /// </summary>
    private const string CreateOutboxTableSql = """
CREATE TABLE IF NOT EXISTS local_message_outbox
(
    user_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    client_msg_id TEXT NOT NULL,
    chat_type INTEGER NOT NULL,
    target_id TEXT NOT NULL,
    conversation_id TEXT NOT NULL DEFAULT '',
    message_type INTEGER NOT NULL DEFAULT 0,
    content_text TEXT NOT NULL DEFAULT '',
    raw_content TEXT NOT NULL DEFAULT '',
    created_at INTEGER NOT NULL DEFAULT 0,
    updated_at INTEGER NOT NULL DEFAULT 0,
    attempt_count INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (user_id, device_id, client_msg_id)
);
CREATE INDEX IF NOT EXISTS idx_local_message_outbox_pending
    ON local_message_outbox(user_id, device_id, created_at ASC);
CREATE INDEX IF NOT EXISTS idx_local_message_outbox_conversation
    ON local_message_outbox(user_id, device_id, chat_type, target_id);
""";

    /// <summary>
    /// Part of every repair checkpoint key; a different value here keys a fresh set of checkpoints,
    /// and rows under an earlier value stay in the table untouched.
    /// </summary>
    public const string PrivateHistoryRepairEpoch = "private-history-v1";
    /// <summary>
    /// One checkpoint per owner, user, device, peer and epoch. before_seq is the paging cursor,
    /// floor_seq the lowest positive local sequence above the clear point, clear_seq the clear
    /// sequence the checkpoint was seeded with, and scanned_rows the number of messages committed
    /// through it.
    /// </summary>
    private const string PrivateRepairSchema = """
CREATE TABLE IF NOT EXISTS private_history_repair_progress (
    owner TEXT NOT NULL, user_id TEXT NOT NULL, device_id TEXT NOT NULL,
    target_id TEXT NOT NULL, epoch TEXT NOT NULL,
    before_seq INTEGER NOT NULL DEFAULT 0, floor_seq INTEGER NOT NULL DEFAULT 0,
    clear_seq INTEGER NOT NULL DEFAULT 0, complete INTEGER NOT NULL DEFAULT 0, scanned_rows INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(owner,user_id,device_id,target_id,epoch)
);
""";

    /// <summary>
    /// Binds the checkpoint key. The owner is the uppercase hex SHA-256 of the bootstrap entry URL,
    /// falling back to the bootstrap API URL and then the API URL, after trimming spaces and
    /// trailing slashes, so the same server written with or without a final slash maps to the same
    /// checkpoint.
    /// </summary>
    private static void AddPrivateRepairParameters(SqliteCommand command, LoginSession session, string targetId)
    {
        var bootstrapKey = !string.IsNullOrWhiteSpace(session.BootstrapEntryUrl) ? session.BootstrapEntryUrl : session.BootstrapApiBaseUrl;
        if (string.IsNullOrWhiteSpace(bootstrapKey))
        {
            bootstrapKey = session.ApiBaseUrl;
        }

        var owner = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bootstrapKey.Trim().TrimEnd('/'))));
        command.Parameters.AddWithValue("$owner", owner);
        command.Parameters.AddWithValue("$user", session.UserId);
        command.Parameters.AddWithValue("$device", session.DeviceId);
        command.Parameters.AddWithValue("$target", targetId);
        command.Parameters.AddWithValue("$epoch", PrivateHistoryRepairEpoch);
    }

    /// <summary>
    /// Runs the idempotent CREATE TABLE on the given connection, inside the transaction when one is
    /// passed. Both repair methods call it before touching the table, because
    /// EnsureInitializedAsync does not create this table.
    /// </summary>
    private static async Task EnsurePrivateRepairSchemaAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = PrivateRepairSchema;
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the checkpoint for one private conversation and seeds it on first use. The INSERT OR
    /// IGNORE reads from an aggregate SELECT, which yields one row even when nothing matches, so
    /// the first call always writes a checkpoint and later calls leave it as it is. Only rows with
    /// sequence 0 or above the current clear sequence count: any sequence-0 row makes floor_seq 0,
    /// otherwise it is the lowest positive sequence, and an empty set marks the checkpoint
    /// complete. Example: clear 30 and stored sequences 25, 40 and 45 give floor 40 and complete 0.
    /// </summary>
    public async Task<PrivateHistoryRepairState> GetPrivateRepairStateAsync(LoginSession session, string targetId, CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(token).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(token).ConfigureAwait(false);
            await EnsurePrivateRepairSchemaAsync(connection, null, token).ConfigureAwait(false);
            // Clear sequence for chat type 1 and this peer; it is written into a newly seeded
            // checkpoint and compared against later by CommitPrivateRepairPageAsync.
            var clear = ConversationClearStore.Get(session, 1, targetId);
            await using var command = connection.CreateCommand();
            command.CommandText = """
INSERT OR IGNORE INTO private_history_repair_progress(owner,user_id,device_id,target_id,epoch,floor_seq,clear_seq,complete)
SELECT $owner,$user,$device,$target,$epoch,CASE WHEN SUM(conversation_seq=0)>0 THEN 0 ELSE COALESCE(MIN(NULLIF(conversation_seq,0)),0) END,$clear,COUNT(*)=0
FROM local_messages WHERE user_id=$user AND device_id=$device AND chat_type=1 AND target_id=$target AND (conversation_seq=0 OR conversation_seq>$clear);
SELECT before_seq,floor_seq,clear_seq,complete,scanned_rows FROM private_history_repair_progress
WHERE owner=$owner AND user_id=$user AND device_id=$device AND target_id=$target AND epoch=$epoch;
""";
            AddPrivateRepairParameters(command, session, targetId);
            command.Parameters.AddWithValue("$clear", clear);
            await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            // The seed insert leaves a row to read back; if none is found it is reported as an
            // exception instead of a default state.
            if (!await reader.ReadAsync(token).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Missing private repair checkpoint");
            }

            // Reads before_seq, floor_seq, clear_seq, complete and scanned_rows in SELECT order;
            // any non-zero complete counts as true.
            return new PrivateHistoryRepairState(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetInt64(2),
                reader.GetInt64(3) != 0,
                reader.GetInt64(4));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores one page of fetched private history and moves the checkpoint in a single transaction,
    /// but only while the stored checkpoint still equals expected. It returns false when the
    /// conversation was cleared past expected.ClearSequence, deleting the checkpoint so the next
    /// GetPrivateRepairStateAsync seeds a new one, or when the checkpoint no longer matches, in
    /// which case nothing is written because the transaction is disposed uncommitted. With
    /// advanceProgress false the cursor and flag are rewritten with their expected values, so the
    /// page is still stored under the same compare-and-swap check.
    /// </summary>
    public async Task<bool> CommitPrivateRepairPageAsync(
        LoginSession session,
        string targetId,
        PrivateHistoryRepairState expected,
        IReadOnlyList<HistoryMessageItem> messages,
        long beforeSequence,
        bool complete,
        bool advanceProgress,
        CancellationToken token)
    {
        // Checked before the semaphore is taken: every message must be chat type 1 and
        // ConversationClearStore.Peer must equal targetId, otherwise the whole page is rejected
        // and nothing is written.
        foreach (var message in messages)
        {
            if (message.ChatType != 1 || ConversationClearStore.Peer(session, message) != targetId)
            {
                throw new ArgumentException("Private repair page belongs to another conversation", nameof(messages));
            }
        }

        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(token).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(token).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            await EnsurePrivateRepairSchemaAsync(connection, transaction, token).ConfigureAwait(false);
            // A newer clear than the one the checkpoint was seeded with invalidates its floor and
            // range; the delete commits on its own and the page is dropped.
            if (ConversationClearStore.Get(session, 1, targetId) > expected.ClearSequence)
            {
                await using var resetCommand = connection.CreateCommand();
                resetCommand.Transaction = transaction;
                resetCommand.CommandText = "DELETE FROM private_history_repair_progress WHERE owner=$owner AND user_id=$user AND device_id=$device AND target_id=$target AND epoch=$epoch;";
                AddPrivateRepairParameters(resetCommand, session, targetId);
                await resetCommand.ExecuteNonQueryAsync(token).ConfigureAwait(false);
                await transaction.CommitAsync(token).ConfigureAwait(false);
                return false;
            }
            await using var checkpoint = connection.CreateCommand();
            checkpoint.Transaction = transaction;
            // Compare-and-swap: the WHERE matches only while before_seq, clear_seq and complete
            // still hold the expected values, so of two callers working from the same state only
            // the first one updates a row.
            checkpoint.CommandText = """
UPDATE private_history_repair_progress SET before_seq=$next,complete=$complete
WHERE owner=$owner AND user_id=$user AND device_id=$device AND target_id=$target AND epoch=$epoch
AND before_seq=$expected AND clear_seq=$clear AND complete=$old_complete;
""";
            AddPrivateRepairParameters(checkpoint, session, targetId);
            checkpoint.Parameters.AddWithValue("$next", advanceProgress ? beforeSequence : expected.BeforeSequence);
            checkpoint.Parameters.AddWithValue("$complete", (advanceProgress ? complete : expected.Complete) ? 1 : 0);
            checkpoint.Parameters.AddWithValue("$expected", expected.BeforeSequence);
            checkpoint.Parameters.AddWithValue("$clear", expected.ClearSequence);
            checkpoint.Parameters.AddWithValue("$old_complete", expected.Complete ? 1 : 0);
            // Any count other than exactly one row means the checkpoint changed or is gone;
            // returning here disposes the transaction, which rolls back the uncommitted update.
            if (await checkpoint.ExecuteNonQueryAsync(token).ConfigureAwait(false) != 1)
            {
                return false;
            }

            // Page messages take the same path as normal upserts, so ConversationClearStore.Allows
            // filtering, alias removal and the sticky read and revoke rules all apply.
            foreach (var message in messages)
            {
                await UpsertCoreAsync(connection, transaction, session, message, token).ConfigureAwait(false);
            }

            // Trimming runs before the progress update, so the lowest sequences that update reads
            // already reflect the 2000-row cap.
            await TrimConversationAsync(
                connection,
                transaction,
                session,
                new LocalMessageConversationKey(1, targetId),
                token).ConfigureAwait(false);
            // Skipped when progress isn't advanced, so scanned_rows, floor_seq and complete stay
            // as the checkpoint step wrote them.
            if (advanceProgress)
            {
                await using var progressCommand = connection.CreateCommand();
                progressCommand.Transaction = transaction;
                // Every SET expression sees the row as the checkpoint step left it, so complete=1
                // tests the flag just written and scanned_rows+$count adds the page to the old
                // count. floor_seq stays 0 for a legacy checkpoint and otherwise only rises to the
                // lowest local sequence above clear_seq. complete turns 1 at 2000 scanned rows or,
                // when not legacy, once the cursor is at or below that lowest sequence. Example:
                // 1950 scanned plus a page of 60 gives 2010, so complete; cursor 100 with lowest
                // local 120 also completes.
                progressCommand.CommandText = """
UPDATE private_history_repair_progress SET
  scanned_rows=scanned_rows+$count,
  floor_seq=CASE WHEN $legacy=1 THEN 0 ELSE MAX(floor_seq,COALESCE((SELECT MIN(conversation_seq) FROM local_messages
    WHERE user_id=$user AND device_id=$device AND target_id=$target AND chat_type=1 AND conversation_seq>clear_seq),0)) END,
  complete=CASE WHEN complete=1 OR scanned_rows+$count >= $cap OR
    ($legacy=0 AND $next>0 AND $next <= COALESCE((SELECT MIN(conversation_seq) FROM local_messages
    WHERE user_id=$user AND device_id=$device AND target_id=$target AND chat_type=1 AND conversation_seq>clear_seq),0)) THEN 1 ELSE 0 END
WHERE owner=$owner AND user_id=$user AND device_id=$device AND target_id=$target AND epoch=$epoch;
""";
                AddPrivateRepairParameters(progressCommand, session, targetId);
                // A checkpoint seeded with floor 0 had sequence-0 rows or no rows at all; it is
                // treated as legacy and completes only through the row cap or a complete flag
                // already set.
                progressCommand.Parameters.AddWithValue("$legacy", expected.FloorSequence == 0 ? 1 : 0);
                progressCommand.Parameters.AddWithValue("$count", messages.Count);
                progressCommand.Parameters.AddWithValue("$cap", 2000);
                progressCommand.Parameters.AddWithValue("$next", beforeSequence);
                await progressCommand.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            }

            // Checked last so a cancellation here discards the page and the checkpoint change
            // together instead of committing them.
            token.ThrowIfCancellationRequested();
            await transaction.CommitAsync(token).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Merges an update into the stored raw_content of one non-revoked message of type 8 in a chat
    /// type 2 conversation, matched by target, message id and conversation id.
    /// RedPacketStateUpdatePolicy decides whether the update is accepted and produces the merged
    /// text. The read and the write share one transaction under the semaphore, so no other call on
    /// this instance changes the row between them. Returns true only when the UPDATE touched a row.
    /// </summary>
    public async Task<bool> ApplyRedPacketStateAsync(
        LoginSession session,
        WalletRedPacketNotification state,
        string updateRaw,
        CancellationToken token)
    {
        if (!RedPacketStateUpdatePolicy.IsValidGroupUpdate(state)) return false;
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(token).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(token).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            string current;
            await using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = """
SELECT raw_content FROM local_messages
WHERE user_id=$user AND device_id=$device AND chat_type=2 AND target_id=$group
  AND message_id=$message AND conversation_id=$conversation AND message_type=8 AND is_revoked=0
LIMIT 1;
""";
                read.Parameters.AddWithValue("$user", session.UserId); read.Parameters.AddWithValue("$device", session.DeviceId);
                read.Parameters.AddWithValue("$group", state.TargetId); read.Parameters.AddWithValue("$message", state.MessageId);
                read.Parameters.AddWithValue("$conversation", state.ConversationId);
                // No matching row gives an empty string as the current value; if TryMerge still
                // succeeds, the UPDATE then matches nothing and the method returns false.
                current = await read.ExecuteScalarAsync(token).ConfigureAwait(false) as string ?? string.Empty;
            }
            // A rejected merge returns before any write, and the transaction is disposed without a
            // commit.
            if (!RedPacketStateUpdatePolicy.TryMerge(current, updateRaw, out var merged))
            {
                return false;
            }
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE local_messages SET raw_content=$raw\nWHERE user_id=$user AND device_id=$device AND chat_type=2 AND target_id=$group\n  AND message_id=$message AND conversation_id=$conversation AND message_type=8 AND is_revoked=0;";
            update.Parameters.AddWithValue("$raw", merged);
            update.Parameters.AddWithValue("$user", session.UserId); update.Parameters.AddWithValue("$device", session.DeviceId);
            update.Parameters.AddWithValue("$group", state.TargetId); update.Parameters.AddWithValue("$message", state.MessageId);
            update.Parameters.AddWithValue("$conversation", state.ConversationId);
            var changed = await update.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            await transaction.CommitAsync(token).ConfigureAwait(false);
            return changed > 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Single-message form of UpsertManyAsync, so it shares that method's transaction, alias
    /// removal and trimming.
    /// </summary>
    public Task UpsertAsync(
        LoginSession session,
        HistoryMessageItem message,
        CancellationToken cancellationToken)
    {
        return UpsertManyAsync(session, new[] { message }, cancellationToken);
    }

    /// <summary>
    /// Reports whether a row with this message id exists in the conversation the message resolves
    /// to. Messages with another chat type, no id or no resolvable target return false without
    /// opening the database. The id is trimmed before it is compared with the stored message_id.
    /// </summary>
    public async Task<bool> ContainsMessageAsync(
        LoginSession session,
        HistoryMessageItem message,
        CancellationToken cancellationToken)
    {
        if (session is null || message.ChatType is not (1 or 2) || string.IsNullOrWhiteSpace(message.MessageId))
        {
            return false;
        }

        var targetId = ResolveTargetId(session, message);
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return false;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT 1
FROM local_messages
WHERE user_id = $user_id
  AND device_id = $device_id
  AND chat_type = $chat_type
  AND target_id = $target_id
  AND message_id = $message_id
LIMIT 1;
""";
            command.Parameters.AddWithValue("$user_id", session.UserId);
            command.Parameters.AddWithValue("$device_id", session.DeviceId);
            command.Parameters.AddWithValue("$chat_type", message.ChatType);
            command.Parameters.AddWithValue("$target_id", targetId);
            command.Parameters.AddWithValue("$message_id", message.MessageId.Trim());

            return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Adds or replaces a pending send keyed by client message id. Incomplete items return
    /// silently, and the content is passed to TextMessagePolicy.ValidateMessageContent before the
    /// semaphore is taken. A replace rewrites the conversation and content fields and updated_at
    /// but keeps created_at, attempt_count and last_error, so a re-enqueued item keeps its place in
    /// the oldest-first order and any hold marker it carries.
    /// </summary>
    public async Task EnqueueOutboxAsync(
        LoginSession session,
        LocalMessageOutboxItem item,
        CancellationToken cancellationToken)
    {
        if (session is null ||
            item.ChatType is not (1 or 2) ||
            string.IsNullOrWhiteSpace(item.TargetId) ||
            string.IsNullOrWhiteSpace(item.ClientMessageId) ||
            item.MessageType <= 0 ||
            string.IsNullOrWhiteSpace(item.RawContent))
        {
            return;
        }

        QuadaLio.Shared.TextMessagePolicy.ValidateMessageContent(item.MessageType, item.RawContent);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO local_message_outbox
(
    user_id, device_id, client_msg_id, chat_type, target_id, conversation_id,
    message_type, content_text, raw_content, created_at, updated_at
)
VALUES
(
    $user_id, $device_id, $client_msg_id, $chat_type, $target_id, $conversation_id,
    $message_type, $content_text, $raw_content, $created_at, $updated_at
)
ON CONFLICT(user_id, device_id, client_msg_id)
DO UPDATE SET
    chat_type = excluded.chat_type,
    target_id = excluded.target_id,
    conversation_id = excluded.conversation_id,
    message_type = excluded.message_type,
    content_text = excluded.content_text,
    raw_content = excluded.raw_content,
    updated_at = excluded.updated_at;
""";
            AddOutboxIdentityParameters(command, session, item.ClientMessageId);
            command.Parameters.AddWithValue("$chat_type", item.ChatType);
            command.Parameters.AddWithValue("$target_id", item.TargetId.Trim());
            command.Parameters.AddWithValue("$conversation_id", item.ConversationId);
            command.Parameters.AddWithValue("$message_type", item.MessageType);
            command.Parameters.AddWithValue("$content_text", item.ContentText);
            command.Parameters.AddWithValue("$raw_content", item.RawContent);
            // A zero or negative CreatedAt becomes the current Unix time in seconds; on a conflict
            // the value is not used, because created_at isn't in the update list.
            command.Parameters.AddWithValue("$created_at", item.CreatedAt > 0 ? item.CreatedAt : DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            command.Parameters.AddWithValue("$updated_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns up to limit pending items oldest first, skipping rows whose last_error is exactly
    /// the text_message_limit_5000 marker; those are listed by GetHeldTextOutboxAsync instead. Any
    /// other error text, including an empty one, leaves a row in the batch.
    /// </summary>
    public async Task<IReadOnlyList<LocalMessageOutboxItem>> GetOutboxBatchAsync(
        LoginSession session,
        int limit,
        CancellationToken cancellationToken)
    {
        if (session is null || limit <= 0)
        {
            return Array.Empty<LocalMessageOutboxItem>();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT client_msg_id, chat_type, target_id, conversation_id, message_type,
       content_text, raw_content, created_at, attempt_count, last_error
FROM local_message_outbox
WHERE user_id = $user_id
  AND device_id = $device_id
  AND last_error <> $text_limit_hold
ORDER BY created_at ASC
LIMIT $limit;
""";
            command.Parameters.AddWithValue("$user_id", session.UserId);
            command.Parameters.AddWithValue("$device_id", session.DeviceId);
            command.Parameters.AddWithValue("$text_limit_hold", "text_message_limit_5000");
            // Clamped to 1 through 100, so a limit of 500 reads at most 100 rows; values of 0 or
            // below have already returned empty.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
            var items = new List<LocalMessageOutboxItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                items.Add(new LocalMessageOutboxItem
                {
                    ClientMessageId = GetString(reader, "client_msg_id"),
                    ChatType = GetInt(reader, "chat_type"),
                    TargetId = GetString(reader, "target_id"),
                    ConversationId = GetString(reader, "conversation_id"),
                    MessageType = GetInt(reader, "message_type"),
                    ContentText = GetString(reader, "content_text"),
                    RawContent = GetString(reader, "raw_content"),
                    CreatedAt = GetLong(reader, "created_at"),
                    AttemptCount = GetInt(reader, "attempt_count"),
                    LastError = GetString(reader, "last_error")
                });
            }

            return items;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Counts one send attempt and records its outcome, storing a null error as an empty string.
    /// Writing the text_message_limit_5000 marker takes the item out of GetOutboxBatchAsync
    /// results, and writing anything else puts it back. An unknown id updates no row.
    /// </summary>
    public async Task MarkOutboxAttemptAsync(LoginSession session, string clientMessageId, string? error, CancellationToken cancellationToken)
    {
        if (session is null || string.IsNullOrWhiteSpace(clientMessageId))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
UPDATE local_message_outbox
SET attempt_count = attempt_count + 1,
    last_error = $last_error,
    updated_at = $updated_at
WHERE user_id = $user_id
  AND device_id = $device_id
  AND client_msg_id = $client_msg_id;
""";
            AddOutboxIdentityParameters(command, session, clientMessageId);
            command.Parameters.AddWithValue("$last_error", error ?? string.Empty);
            command.Parameters.AddWithValue("$updated_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes a pending send by client id, trimmed the same way EnqueueOutboxAsync trims it, so an
    /// id with stray spaces still matches.
    /// </summary>
    public async Task DeleteOutboxAsync(LoginSession session, string clientMessageId, CancellationToken cancellationToken)
    {
        if (session is null || string.IsNullOrWhiteSpace(clientMessageId))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
DELETE FROM local_message_outbox
WHERE user_id = $user_id
  AND device_id = $device_id
  AND client_msg_id = $client_msg_id;
""";
            AddOutboxIdentityParameters(command, session, clientMessageId);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores a batch in one transaction, so a failure on any message rolls back the whole batch.
    /// Messages UpsertCoreAsync skips return no key and add nothing to trim. Each touched
    /// conversation is trimmed once after all rows are in, so a batch of more than 2000 rows for
    /// one conversation keeps only its newest 2000. An empty list returns before the schema is even
    /// set up.
    /// </summary>
    public async Task UpsertManyAsync(
        LoginSession session,
        IReadOnlyList<HistoryMessageItem> messages,
        CancellationToken cancellationToken)
    {
        if (session is null || messages.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            var touchedConversations = new HashSet<LocalMessageConversationKey>();

            foreach (var message in messages)
            {
                var targetKey = await UpsertCoreAsync(connection, transaction, session, message, cancellationToken).ConfigureAwait(false);
                if (targetKey is not null)
                {
                    touchedConversations.Add(targetKey.Value);
                }
            }

            // One trim per distinct conversation after all inserts, instead of a delete after
            // every row of the same conversation.
            foreach (var key in touchedConversations)
            {
                await TrimConversationAsync(connection, transaction, session, key, cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Pages back through older history: rows with a positive sequence below beforeSeq, read newest
    /// first and reversed to oldest first. Rows with sequence 0 never appear here. The clear filter
    /// runs after LIMIT, so a page can hold fewer than limit rows even when older ones exist.
    /// Example: beforeSeq "100" and limit 20 read sequences 99 down to 80 when all are present and
    /// return them as 80 through 99.
    /// </summary>
    public async Task<IReadOnlyList<HistoryMessageItem>> GetBeforeAsync(
        LoginSession session,
        int chatType,
        string targetId,
        string beforeSeq,
        int limit,
        CancellationToken cancellationToken)
    {
        if (session is null ||
            chatType is not (1 or 2) ||
            string.IsNullOrWhiteSpace(targetId) ||
            limit <= 0 ||
            ParseSeq(beforeSeq) <= 0)
        {
            return Array.Empty<HistoryMessageItem>();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = SelectColumnsSql + """
 WHERE user_id = $user_id
   AND device_id = $device_id
   AND chat_type = $chat_type
   AND target_id = $target_id
   AND conversation_seq > 0
   AND conversation_seq < $before_seq
 ORDER BY conversation_seq DESC, send_timestamp DESC
 LIMIT $limit;
""";
            command.Parameters.AddWithValue("$user_id", session.UserId);
            command.Parameters.AddWithValue("$device_id", session.DeviceId);
            command.Parameters.AddWithValue("$chat_type", chatType);
            command.Parameters.AddWithValue("$target_id", targetId);
            command.Parameters.AddWithValue("$before_seq", ParseSeq(beforeSeq));
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));

            var messages = new List<HistoryMessageItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var message = ReadMessage(reader);
                if (ConversationClearStore.Allows(session, message))
                {
                    messages.Add(message);
                }
            }

            messages.Reverse();
            return messages;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Marks rows read in one chat type 1 conversation by three independent rules inside one
    /// transaction: each listed message id, every all-digit id numerically at or below
    /// lastReadMessageId, and every positive sequence at or below lastReadSeq. Every rule also
    /// requires from_uid to be the session user, so only messages this user sent are changed.
    /// Returns early when none of the three inputs is usable.
    /// </summary>
    public async Task MarkPrivateMessagesReadAsync(
        LoginSession session,
        string peerId,
        IReadOnlyCollection<string> messageIds,
        string lastReadMessageId,
        long lastReadSeq,
        CancellationToken cancellationToken)
    {
        if (session is null || string.IsNullOrWhiteSpace(peerId))
        {
            return;
        }

        var hasMessageIds = messageIds.Count > 0;
        // Only an integer id enables the id-range rule; an empty or non-numeric lastReadMessageId
        // skips that step.
        var hasLastReadId = long.TryParse(lastReadMessageId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lastReadId);
        if (!hasMessageIds && !hasLastReadId && lastReadSeq <= 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();

            if (hasMessageIds)
            {
                foreach (var messageId in messageIds)
                {
                    // Blank ids in the list are skipped; the others are trimmed before matching.
                    if (string.IsNullOrWhiteSpace(messageId))
                    {
                        continue;
                    }

                    await using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = """
UPDATE local_messages
SET is_read = 1, updated_at = $updated_at
WHERE user_id = $user_id
  AND device_id = $device_id
  AND chat_type = 1
  AND target_id = $target_id
  AND from_uid = $from_uid
  AND message_id = $message_id;
""";
                    AddReadParameters(command, session, peerId);
                    command.Parameters.AddWithValue("$message_id", messageId.Trim());
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            if (hasLastReadId)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The GLOB drops any id containing a non-digit, so the CAST compares whole numbers
                // only: with lastReadMessageId 120, ids "118" and "0120" match, while "121" and
                // "12a" don't.
                command.CommandText = """
UPDATE local_messages
SET is_read = 1, updated_at = $updated_at
WHERE user_id = $user_id
  AND device_id = $device_id
  AND chat_type = 1
  AND target_id = $target_id
  AND from_uid = $from_uid
  AND message_id <> ''
  AND message_id NOT GLOB '*[^0-9]*'
  AND CAST(message_id AS INTEGER) <= $last_read_message_id;
""";
                AddReadParameters(command, session, peerId);
                command.Parameters.AddWithValue("$last_read_message_id", lastReadId);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            if (lastReadSeq > 0)
            {
                await MarkPrivateMessagesReadThroughSeqCoreAsync(connection, transaction, session, peerId, lastReadSeq, cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sequence-only form of the read marking in its own transaction; a non-positive sequence does
    /// nothing.
    /// </summary>
    public async Task MarkPrivateMessagesReadThroughSeqAsync(
        LoginSession session,
        string peerId,
        long lastReadSeq,
        CancellationToken cancellationToken)
    {
        if (session is null || string.IsNullOrWhiteSpace(peerId) || lastReadSeq <= 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            await MarkPrivateMessagesReadThroughSeqCoreAsync(connection, transaction, session, peerId, lastReadSeq, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the newest limit rows of a conversation, oldest first. Unlike GetBeforeAsync it
    /// includes sequence-0 rows, but they sort after every positive sequence, so they come back
    /// only when the conversation has fewer than limit positive-sequence rows; equal sequences are
    /// ordered by send_timestamp. The clear filter runs after LIMIT, so fewer rows than limit can
    /// come back.
    /// </summary>
    public async Task<IReadOnlyList<HistoryMessageItem>> GetLatestAsync(
        LoginSession session,
        int chatType,
        string targetId,
        int limit,
        CancellationToken cancellationToken)
    {
        if (session is null || chatType is not (1 or 2) || string.IsNullOrWhiteSpace(targetId) || limit <= 0)
        {
            return Array.Empty<HistoryMessageItem>();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = SelectColumnsSql + """
 WHERE user_id = $user_id
   AND device_id = $device_id
   AND chat_type = $chat_type
   AND target_id = $target_id
 ORDER BY conversation_seq DESC, send_timestamp DESC
 LIMIT $limit;
""";
            command.Parameters.AddWithValue("$user_id", session.UserId);
            command.Parameters.AddWithValue("$device_id", session.DeviceId);
            command.Parameters.AddWithValue("$chat_type", chatType);
            command.Parameters.AddWithValue("$target_id", targetId);
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));

            var messages = new List<HistoryMessageItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var message = ReadMessage(reader);
                if (ConversationClearStore.Allows(session, message))
                {
                    messages.Add(message);
                }
            }

            messages.Reverse();
            return messages;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Chat type 1 form of the ranged delete.
    /// </summary>
    public Task DeleteConversationThroughAsync(LoginSession session, string targetId, long clearSeq, CancellationToken cancellationToken)
        => DeleteConversationThroughAsync(session, 1, targetId, clearSeq, cancellationToken);

    /// <summary>
    /// Deletes rows whose sequence is positive and at most clearSeq, keeping rows with sequence 0
    /// and leaving the outbox alone. Example: clearSeq 50 removes sequences 1 through 50 and keeps
    /// 51 and above. A non-positive clearSeq, a blank target or an unsupported chat type does
    /// nothing.
    /// </summary>
    public async Task DeleteConversationThroughAsync(LoginSession session, int chatType, string targetId, long clearSeq, CancellationToken cancellationToken)
    {
        if (chatType is not (1 or 2) || clearSeq <= 0 || string.IsNullOrWhiteSpace(targetId)) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
DELETE FROM local_messages WHERE user_id = $user_id AND device_id = $device_id
AND chat_type = $chat_type AND target_id = $target_id AND conversation_seq > 0 AND conversation_seq <= $clear_seq;
""";
            command.Parameters.AddWithValue("$user_id", session.UserId);
            command.Parameters.AddWithValue("$device_id", session.DeviceId);
            command.Parameters.AddWithValue("$target_id", targetId);
            command.Parameters.AddWithValue("$chat_type", chatType);
            command.Parameters.AddWithValue("$clear_seq", clearSeq);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removes a conversation's stored messages and its pending outbox items. The two deletes run
    /// without a transaction, so each one commits on its own.
    /// </summary>
    public async Task DeleteConversationAsync(
        LoginSession session,
        int chatType,
        string targetId,
        CancellationToken cancellationToken)
    {
        if (session is null || chatType is not (1 or 2) || string.IsNullOrWhiteSpace(targetId))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
DELETE FROM local_messages
WHERE user_id = $user_id AND device_id = $device_id AND chat_type = $chat_type AND target_id = $target_id;
""";
            command.Parameters.AddWithValue("$user_id", session.UserId);
            command.Parameters.AddWithValue("$device_id", session.DeviceId);
            command.Parameters.AddWithValue("$chat_type", chatType);
            command.Parameters.AddWithValue("$target_id", targetId);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            await using var outboxCommand = connection.CreateCommand();
            outboxCommand.CommandText = """
DELETE FROM local_message_outbox
WHERE user_id = $user_id AND device_id = $device_id AND chat_type = $chat_type AND target_id = $target_id;
""";
            outboxCommand.Parameters.AddWithValue("$user_id", session.UserId);
            outboxCommand.Parameters.AddWithValue("$device_id", session.DeviceId);
            outboxCommand.Parameters.AddWithValue("$chat_type", chatType);
            outboxCommand.Parameters.AddWithValue("$target_id", targetId);
            await outboxCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes every message, sync cursor and outbox row for this user and device, then checkpoints
    /// the WAL with TRUNCATE and runs VACUUM so the freed pages leave the file. The cursor and
    /// outbox tables are deleted from only when sqlite_master lists them.
    /// </summary>
    public async Task ClearAllAsync(
        LoginSession session,
        CancellationToken cancellationToken)
    {
        if (session is null)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = """
DELETE FROM local_messages
WHERE user_id = $user_id
  AND device_id = $device_id;
""";
                command.Parameters.AddWithValue("$user_id", session.UserId);
                command.Parameters.AddWithValue("$device_id", session.DeviceId);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            if (await TableExistsAsync(connection, "conversation_sync_cursors", cancellationToken).ConfigureAwait(false))
            {
                await using var command = connection.CreateCommand();
                command.CommandText = """
DELETE FROM conversation_sync_cursors
WHERE user_id = $user_id
  AND device_id = $device_id;
""";
                command.Parameters.AddWithValue("$user_id", session.UserId);
                command.Parameters.AddWithValue("$device_id", session.DeviceId);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            if (await TableExistsAsync(connection, "local_message_outbox", cancellationToken).ConfigureAwait(false))
            {
                await using var command = connection.CreateCommand();
                command.CommandText = """
DELETE FROM local_message_outbox
WHERE user_id = $user_id
  AND device_id = $device_id;
""";
                command.Parameters.AddWithValue("$user_id", session.UserId);
                command.Parameters.AddWithValue("$device_id", session.DeviceId);
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var command = connection.CreateCommand())
            {
                // VACUUM fails inside an open transaction, so this runs on a connection with no
                // transaction open.
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); VACUUM;";
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Looks the name up in sqlite_master; any returned row means the table exists.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string tableName, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", tableName);
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return result is not null;
    }

    /// <summary>
    /// Writes one message inside the caller's transaction and returns its conversation key, or null
    /// when the message is skipped because ConversationClearStore.Allows rejects it, its chat type
    /// is unsupported, or it has no target or key. The steps run in order: an optional merge of
    /// type 8 state with the stored row of the same key, removal of alias rows, then the
    /// conflict-merging upsert.
    /// </summary>
    private static async Task<LocalMessageConversationKey?> UpsertCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LoginSession session,
        HistoryMessageItem message,
        CancellationToken cancellationToken)
    {
        // Filtering comes first, so a rejected message triggers no lookup and no alias deletion.
        if (!ConversationClearStore.Allows(session, message)) return null;
        var targetId = ResolveTargetId(session, message);
        var messageKey = ResolveMessageKey(message);
        if (message.ChatType is not (1 or 2) ||
            string.IsNullOrWhiteSpace(targetId) ||
            string.IsNullOrWhiteSpace(messageKey))
        {
            return null;
        }
        var rawContent = message.RawContent;
        var contentText = message.ContentText;
        // For a non-revoked type 8 message the stored row under the same key is read first;
        // ShouldKeepExisting decides whether its content_text stays, and
        // MergeMessagePreservingPersonal combines the stored and incoming raw_content. With no
        // stored row the incoming values are used unchanged.
        if (message.MessageType == 8 && !message.IsRevoked)
        {
            await using var readState = connection.CreateCommand();
            readState.Transaction = transaction;
            readState.CommandText = "SELECT raw_content,content_text FROM local_messages WHERE user_id=$user AND device_id=$device AND chat_type=$chat AND target_id=$target AND message_key=$key LIMIT 1;";
            readState.Parameters.AddWithValue("$user", session.UserId);
            readState.Parameters.AddWithValue("$device", session.DeviceId);
            readState.Parameters.AddWithValue("$chat", message.ChatType);
            readState.Parameters.AddWithValue("$target", targetId);
            readState.Parameters.AddWithValue("$key", messageKey);
            // The reader is scoped to this block, so it is closed before the next command runs on
            // the same connection.
            await using var reader = await readState.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (RedPacketStateUpdatePolicy.ShouldKeepExisting(reader.GetString(0), rawContent)) contentText = reader.GetString(1);
                rawContent = RedPacketStateUpdatePolicy.MergeMessagePreservingPersonal(reader.GetString(0), rawContent);
            }
        }
        // Alias rows are deleted before the upsert, so their read, revoke and media_removed state
        // is not merged; only a row with the same key goes through the conflict rules.
        await DeleteAliasRowsAsync(connection, transaction, session, message, targetId, messageKey, cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = UpsertSql;
        command.Parameters.AddWithValue("$user_id", session.UserId);
        command.Parameters.AddWithValue("$device_id", session.DeviceId);
        command.Parameters.AddWithValue("$chat_type", message.ChatType);
        command.Parameters.AddWithValue("$target_id", targetId);
        command.Parameters.AddWithValue("$message_key", messageKey);
        command.Parameters.AddWithValue("$message_id", message.MessageId);
        command.Parameters.AddWithValue("$conversation_id", message.ConversationId);
        // Text that doesn't parse stores 0 in the numeric column, while the original text is kept
        // for display and alias matching.
        command.Parameters.AddWithValue("$conversation_seq", ParseSeq(message.ConversationSeq));
        command.Parameters.AddWithValue("$conversation_seq_text", message.ConversationSeq);
        command.Parameters.AddWithValue("$to_id", message.ToId);
        command.Parameters.AddWithValue("$message_type", message.MessageType);
        command.Parameters.AddWithValue("$from_uid", message.FromUserId);
        command.Parameters.AddWithValue("$from_nickname", message.FromNickname);
        // For the user's own messages with no avatar, the session avatar fills in; if the result
        // is still empty, the upsert's CASE keeps any stored avatar.
        command.Parameters.AddWithValue("$from_avatar", FirstNonEmpty(
            message.FromAvatarUrl,
            string.Equals(message.FromUserId, session.UserId, StringComparison.Ordinal) ? session.AvatarUrl : string.Empty));
        command.Parameters.AddWithValue("$from_role", message.FromRole);
        command.Parameters.AddWithValue("$from_role_label", message.FromRoleLabel);
        command.Parameters.AddWithValue("$operator_uid", message.OperatorUserId);
        command.Parameters.AddWithValue("$operator_nickname", message.OperatorNickname);
        command.Parameters.AddWithValue("$content_text", contentText);
        command.Parameters.AddWithValue("$raw_content", rawContent);
        command.Parameters.AddWithValue("$api_base_url", message.ApiBaseUrl);
        command.Parameters.AddWithValue("$send_time_text", message.SendTimeText);
        command.Parameters.AddWithValue("$send_timestamp", message.SendTimestamp);
        command.Parameters.AddWithValue("$is_read", message.IsRead ? 1 : 0);
        command.Parameters.AddWithValue("$is_revoked", message.IsRevoked ? 1 : 0);
        // Serialized so ReadMessage can rebuild it through ParseGroupInfo; no group info stores an
        // empty string, which reads back as null.
        command.Parameters.AddWithValue("$group_info_json", message.GroupInfo is null ? string.Empty : JsonSerializer.Serialize(message.GroupInfo));
        command.Parameters.AddWithValue("$updated_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        return new LocalMessageConversationKey(message.ChatType, targetId);
    }

    /// <summary>
    /// Deletes other rows in the same conversation that share this message's id or sequence text
    /// but were stored under a different key, so one message ends up with one row. Example: a row
    /// first stored as seq:57, when the message arrives with id 9001 and sequence 57, gets replaced
    /// by the new msg:9001 row. Without an id or a non-zero sequence there is nothing to match, so
    /// it returns at once.
    /// </summary>
    private static async Task DeleteAliasRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LoginSession session,
        HistoryMessageItem message,
        string targetId,
        string messageKey,
        CancellationToken cancellationToken)
    {
        var hasMessageId = !string.IsNullOrWhiteSpace(message.MessageId);
        // Sequence "0" counts as no sequence, as in ResolveMessageKey, so rows without a sequence
        // are not matched against each other.
        var hasSeq = !string.IsNullOrWhiteSpace(message.ConversationSeq) && message.ConversationSeq != "0";
        if (!hasMessageId && !hasSeq)
        {
            return;
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
DELETE FROM local_messages
WHERE user_id = $user_id
  AND device_id = $device_id
  AND chat_type = $chat_type
  AND target_id = $target_id
  AND message_key <> $message_key
  AND (
        ($has_message_id = 1 AND message_id = $message_id)
        OR ($has_seq = 1 AND conversation_seq_text = $conversation_seq_text)
      );
""";
        command.Parameters.AddWithValue("$user_id", session.UserId);
        command.Parameters.AddWithValue("$device_id", session.DeviceId);
        command.Parameters.AddWithValue("$chat_type", message.ChatType);
        command.Parameters.AddWithValue("$target_id", targetId);
        command.Parameters.AddWithValue("$message_key", messageKey);
        command.Parameters.AddWithValue("$has_message_id", hasMessageId ? 1 : 0);
        command.Parameters.AddWithValue("$message_id", message.MessageId);
        command.Parameters.AddWithValue("$has_seq", hasSeq ? 1 : 0);
        command.Parameters.AddWithValue("$conversation_seq_text", message.ConversationSeq);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a conversation's newest 2000 rows by sequence, then send time, and deletes the rest;
    /// LIMIT -1 OFFSET 2000 selects every row after the first 2000. Rows with sequence 0 sort last
    /// and so are removed first. Example: 2005 rows lose the 5 that sort lowest.
    /// </summary>
    private static async Task TrimConversationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LoginSession session,
        LocalMessageConversationKey key,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
DELETE FROM local_messages
WHERE rowid IN
(
    SELECT rowid
    FROM local_messages
    WHERE user_id = $user_id
      AND device_id = $device_id
      AND chat_type = $chat_type
      AND target_id = $target_id
    ORDER BY conversation_seq DESC, send_timestamp DESC
    LIMIT -1 OFFSET $max_count
);
""";
        command.Parameters.AddWithValue("$user_id", session.UserId);
        command.Parameters.AddWithValue("$device_id", session.DeviceId);
        command.Parameters.AddWithValue("$chat_type", key.ChatType);
        command.Parameters.AddWithValue("$target_id", key.TargetId);
        command.Parameters.AddWithValue("$max_count", 2000);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the message and outbox schema once per instance; callers hold the semaphore, so the
    /// flag needs no other guard. journal_mode=WAL is stored in the database file and so also holds
    /// for later connections. Every statement is idempotent, so a rerun after a failure only
    /// repeats work already done.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
        {
            return;
        }

        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = CreateTableSql;
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = CreateOutboxTableSql;
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        _initialized = true;
    }

    /// <summary>
    /// Each call builds a new connection in ReadWriteCreate mode, which creates the file on first
    /// open, with shared cache; callers open and dispose it themselves.
    /// </summary>
    private SqliteConnection CreateConnection()
    {
        return new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString());
    }

    /// <summary>
    /// Binds $from_uid to the session's own user id, which limits every read-marking statement to
    /// messages this user sent to peerId.
    /// </summary>
    private static void AddReadParameters(SqliteCommand command, LoginSession session, string peerId)
    {
        command.Parameters.AddWithValue("$user_id", session.UserId);
        command.Parameters.AddWithValue("$device_id", session.DeviceId);
        command.Parameters.AddWithValue("$target_id", peerId);
        command.Parameters.AddWithValue("$from_uid", session.UserId);
        command.Parameters.AddWithValue("$updated_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Marks this user's sent messages with sequence 1 through lastReadSeq as read inside the
    /// caller's transaction; rows with sequence 0 never match.
    /// </summary>
    private static async Task MarkPrivateMessagesReadThroughSeqCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LoginSession session,
        string peerId,
        long lastReadSeq,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE local_messages
SET is_read = 1, updated_at = $updated_at
WHERE user_id = $user_id
  AND device_id = $device_id
  AND chat_type = 1
  AND target_id = $target_id
  AND from_uid = $from_uid
  AND conversation_seq > 0
  AND conversation_seq <= $last_read_seq;
""";
        AddReadParameters(command, session, peerId);
        command.Parameters.AddWithValue("$last_read_seq", lastReadSeq);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Client ids are trimmed here, so enqueue, mark and delete all match on the same trimmed key.
    /// </summary>
    private static void AddOutboxIdentityParameters(SqliteCommand command, LoginSession session, string clientMessageId)
    {
        command.Parameters.AddWithValue("$user_id", session.UserId);
        command.Parameters.AddWithValue("$device_id", session.DeviceId);
        command.Parameters.AddWithValue("$client_msg_id", clientMessageId.Trim());
    }

    /// <summary>
    /// Builds a message from a row selected with SelectColumnsSql, looking each column up by name;
    /// the read and revoked flags count as set only for the value 1.
    /// </summary>
    private static HistoryMessageItem ReadMessage(SqliteDataReader reader)
    {
        return new HistoryMessageItem
        {
            MessageId = GetString(reader, "message_id"),
            ConversationId = GetString(reader, "conversation_id"),
            ConversationSeq = GetString(reader, "conversation_seq_text"),
            ChatType = GetInt(reader, "chat_type"),
            ToId = GetString(reader, "to_id"),
            MessageType = GetInt(reader, "message_type"),
            FromUserId = GetString(reader, "from_uid"),
            FromNickname = GetString(reader, "from_nickname"),
            FromAvatarUrl = GetString(reader, "from_avatar"),
            FromRole = GetInt(reader, "from_role"),
            FromRoleLabel = GetString(reader, "from_role_label"),
            OperatorUserId = GetString(reader, "operator_uid"),
            OperatorNickname = GetString(reader, "operator_nickname"),
            ContentText = GetString(reader, "content_text"),
            RawContent = GetString(reader, "raw_content"),
            ApiBaseUrl = GetString(reader, "api_base_url"),
            SendTimeText = GetString(reader, "send_time_text"),
            SendTimestamp = GetLong(reader, "send_timestamp"),
            IsRead = GetInt(reader, "is_read") == 1,
            IsRevoked = GetInt(reader, "is_revoked") == 1,
            GroupInfo = ParseGroupInfo(GetString(reader, "group_info_json"))
        };
    }

    /// <summary>
    /// Empty text or JSON that fails to deserialize gives null instead of an exception.
    /// </summary>
    private static QuadaLio.Infrastructure.Groups.GroupListItem? ParseGroupInfo(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<QuadaLio.Infrastructure.Groups.GroupListItem>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Picks the conversation target. For chat type 2 it is ToId, else the group info id. For chat
    /// type 1 it is the other party: ToId when the session user sent the message, otherwise the
    /// sender, falling back to ToId. Example: for user A, a message from A to B and one from B to A
    /// both resolve to B. Any other chat type gives an empty string, which callers treat as a
    /// reason to skip.
    /// </summary>
    private static string ResolveTargetId(LoginSession session, HistoryMessageItem message)
    {
        if (message.ChatType == 2)
        {
            return FirstNonEmpty(message.ToId, message.GroupInfo?.Id);
        }

        if (message.ChatType == 1)
        {
            return string.Equals(message.FromUserId, session.UserId, StringComparison.Ordinal)
                ? message.ToId
                : FirstNonEmpty(message.FromUserId, message.ToId);
        }

        return string.Empty;
    }

    /// <summary>
    /// Chooses the row key in fixed precedence: msg: plus the message id, else seq: plus a non-zero
    /// sequence, else hash: plus the uppercase hex SHA-256 of send time, sender, message type and
    /// raw content. Unnumbered messages equal in all four fields therefore share one row. A message
    /// first stored under seq: and later seen with an id gets a msg: key, and DeleteAliasRowsAsync
    /// removes the older row.
    /// </summary>
    private static string ResolveMessageKey(HistoryMessageItem message)
    {
        if (!string.IsNullOrWhiteSpace(message.MessageId))
        {
            return "msg:" + message.MessageId;
        }

        if (!string.IsNullOrWhiteSpace(message.ConversationSeq) && message.ConversationSeq != "0")
        {
            return "seq:" + message.ConversationSeq;
        }

        var raw = $"{message.SendTimestamp}:{message.FromUserId}:{message.MessageType}:{message.RawContent}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        return string.IsNullOrWhiteSpace(raw) ? string.Empty : "hash:" + hash;
    }

    /// <summary>
    /// Invariant integer parse that allows surrounding whitespace and a leading sign; null, empty
    /// or non-numeric text gives 0, so "abc" and "" give 0 while " 42" gives 42.
    /// </summary>
    private static long ParseSeq(string value)
    {
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// Returns the first value that isn't null or whitespace, trimmed; when all are empty the
    /// result is an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A NULL column reads as an empty string.
    /// </summary>
    private static string GetString(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    /// <summary>
    /// A NULL column reads as 0; other values go through Convert with the invariant culture.
    /// </summary>
    private static int GetInt(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A NULL column reads as 0; other values go through Convert with the invariant culture.
    /// </summary>
    private static long GetLong(SqliteDataReader reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lists up to 100 items of one conversation whose last_error is the text_message_limit_5000
    /// marker, oldest first; these are the rows GetOutboxBatchAsync leaves out. Chat type and
    /// target are filled from the arguments, and AttemptCount is not read, so it keeps its default
    /// value.
    /// </summary>
    public async Task<IReadOnlyList<LocalMessageOutboxItem>> GetHeldTextOutboxAsync(
        LoginSession session,
        int chatType,
        string targetId,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
SELECT client_msg_id, conversation_id, message_type, content_text, raw_content, created_at
FROM local_message_outbox
WHERE user_id = $user_id AND device_id = $device_id
  AND chat_type = $chat_type AND target_id = $target_id AND last_error = $hold
ORDER BY created_at ASC LIMIT 100;
""";
            command.Parameters.AddWithValue("$user_id", session.UserId);
            command.Parameters.AddWithValue("$device_id", session.DeviceId);
            command.Parameters.AddWithValue("$chat_type", chatType);
            command.Parameters.AddWithValue("$target_id", targetId);
            command.Parameters.AddWithValue("$hold", "text_message_limit_5000");
            var result = new List<LocalMessageOutboxItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                result.Add(new LocalMessageOutboxItem
                {
                    ClientMessageId = GetString(reader, "client_msg_id"),
                    ChatType = chatType,
                    TargetId = targetId,
                    ConversationId = GetString(reader, "conversation_id"),
                    MessageType = GetInt(reader, "message_type"),
                    ContentText = GetString(reader, "content_text"),
                    RawContent = GetString(reader, "raw_content"),
                    CreatedAt = GetLong(reader, "created_at"),
                    LastError = "text_message_limit_5000"
                });
            }
            return result;
        }
        finally { _gate.Release(); }
    }

}

using Microsoft.Data.Sqlite;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.LocalData;

/// <summary>
/// A conversation whose session row will change once its queued messages reach the server.
/// </summary>
public sealed record SessionSyncIntent(int ChatType, string TargetId);

/// <summary>
/// Read access to the local chat database (im-local.db, written by LocalMessageStore).
/// </summary>
public static class LocalChatDatabase
{
    public static string DatabasePath => Path.Combine(AppRuntimePaths.AppDataDirectory, "im-local.db");

    /// <summary>
    /// Conversations with messages still waiting in the outbox; empty when there is no database
    /// or no outbox yet.
    /// </summary>
    public static IReadOnlyList<SessionSyncIntent> GetPendingSessionSyncIntents()
    {
        var path = DatabasePath;
        if (!File.Exists(path)) return [];
        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT chat_type, target_id FROM local_message_outbox ORDER BY chat_type, target_id;";
            using var reader = command.ExecuteReader();
            var intents = new List<SessionSyncIntent>();
            while (reader.Read()) intents.Add(new SessionSyncIntent(reader.GetInt32(0), reader.GetString(1)));
            return intents;
        }
        catch (SqliteException)
        {
            // No outbox table yet, or the file is busy: nothing is known to be pending.
            return [];
        }
    }
}

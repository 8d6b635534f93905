/*
 * Keeps one AI assistant client state record in a single file under the app data directory and
 * returns it only to the user it was saved for. Load compares the stored user id with the trimmed
 * caller id. A mismatch or missing data gives a fresh state for that user, and a read failure also
 * deletes the file. Save overwrites the file and Clear removes it.
 */
using System.Text.Json;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.AI;

public sealed class AIAssistantClientState
{
    public string UserId { get; init; } = string.Empty;
    public string ActiveRequestId { get; init; } = string.Empty;
    public bool DeepThinking { get; init; }
    public bool WebSearch { get; init; }
    public long LastSequence { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
}

public sealed class AIAssistantStateStore
{
    private const string Purpose = "ai-assistant-state";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public AIAssistantStateStore()
    {
        Directory.CreateDirectory(AppRuntimePaths.AppDataDirectory);
        _path = Path.Combine(AppRuntimePaths.AppDataDirectory, "ai-assistant-state.smi");
    }

    public AIAssistantClientState Load(string userId)
    {
        var normalized = userId?.Trim() ?? string.Empty;
        try
        {
            var state = SecureLocalFileStore.ReadJson<AIAssistantClientState>(
                _path,
                string.Empty,
                JsonOptions,
                Purpose);
            // The comparison is ordinal and runs after trimming, so " alice " matches a stored
            // "alice" but "Alice" does not.
            if (state is not null &&
                string.Equals(state.UserId, normalized, StringComparison.Ordinal))
            {
                return state;
            }
        }
        catch
        {
            // Every exception from the read is swallowed here, and the fresh state below is
            // returned after the file is deleted.
            SecureLocalFileStore.Delete(_path);
        }
        return new AIAssistantClientState { UserId = normalized };
    }

    public void Save(AIAssistantClientState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        SecureLocalFileStore.WriteJson(_path, state, JsonOptions, Purpose);
    }

    public void Clear()
    {
        SecureLocalFileStore.Delete(_path);
    }
}

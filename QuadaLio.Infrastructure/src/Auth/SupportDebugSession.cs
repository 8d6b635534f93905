/*
 * Stores a support debug session, holding both the original and the debug login sessions, in one
 * file under the app data directory. Load returns null when the file is missing. It clears the
 * file and returns null when the state is null, fails IsValid, or throws on read. Save rejects
 * incomplete state with InvalidOperationException, so a saved file passed IsValid when it was
 * written. IsValid requires non-blank tokens for both sessions and a debug session id. ExpiresAt
 * is not checked in this class.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Auth;

public sealed class SupportDebugSessionState
{
    public LoginSession OriginalSession { get; init; } = new();
    public LoginSession DebugSession { get; init; } = new();
    public string DebugSessionId { get; init; } = string.Empty;
    public string ActorUserId { get; init; } = string.Empty;
    public string AdminUsername { get; init; } = string.Empty;
    public string Watermark { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; init; }
}

public sealed class SupportDebugSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;

    public SupportDebugSessionStore()
    {
        Directory.CreateDirectory(AppRuntimePaths.AppDataDirectory);
        _path = Path.Combine(AppRuntimePaths.AppDataDirectory, "support-debug-session.smi");
    }

    public SupportDebugSessionState? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            var state = SecureLocalFileStore.ReadJson<SupportDebugSessionState>(
                _path,
                string.Empty,
                JsonOptions,
                "support-debug-session");
            if (state is not null && IsValid(state))
            {
                return state;
            }
        }
        catch
        {
            // 调试状态属于旁路功能。无法解密/合并/读取时必须删除,
            // 否则残留的受限会话会永久阻断新登录、自动续签或内置 AI。
        }

        // Reached for a null or invalid state as well as for any exception caught above.
        Clear();
        return null;
    }

    public void Save(SupportDebugSessionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!IsValid(state))
        {
            throw new InvalidOperationException("调试会话数据不完整");
        }

        SecureLocalFileStore.WriteJson(
            _path,
            state,
            JsonOptions,
            "support-debug-session");
    }

    public void Clear()
    {
        SecureLocalFileStore.Delete(_path);
    }

    /// <summary>
    /// A whitespace-only token or id counts as missing, the same as an empty one.
    /// </summary>
    private static bool IsValid(SupportDebugSessionState state)
    {
        return !string.IsNullOrWhiteSpace(state.OriginalSession.Token) &&
               !string.IsNullOrWhiteSpace(state.DebugSession.Token) &&
               !string.IsNullOrWhiteSpace(state.DebugSessionId);
    }
}

/*
 * Holds the shared constants for the program: app identity and version strings, server ports and
 * timeouts, media cache limits, local file and folder names, paging sizes, reserved ids for
 * built-in contacts, image decode bounds, and transport keys and flags. Every member except the
 * two flags at the end is a const, and C# copies a const's value into each caller at compile time,
 * so changing one means rebuilding the callers too. The interpolated consts are built only from
 * other consts, which is why they can be const themselves.
 */
namespace QuadaLio.Shared;

public static class AppConfig
{
    public const string InternalAppName = "IMPC";
    public const string ProductName = "IMPC";
    public const string BundleIdentifier = "com.impc.desktop";
    /// <summary>
    /// Evaluates to "IMPC.Desktop".
    /// </summary>
    public const string WindowsAppUserModelId = $"{InternalAppName}.Desktop";
    public const string BundleDevelopmentRegion = "zh_CN";
    public const string Version = "1.1.4";
    public const string BuildVersion = "18";
    public const long InternalVersion = 5;
    public const string DisplayVersion = $"v{Version}";
    /// <summary>
    /// Evaluates to "v1.1.4 (Build 18)".
    /// </summary>
    public const string DisplayVersionWithBuild = $"v{Version} (Build {BuildVersion})";
    public const string MinimumMacOSVersion = "10.15";

    public const string DefaultServerAddress = "";
    public const string DefaultBootstrapEntryUrl = "";
    public const string ApiPathPrefix = "/api/v1";
    /// <summary>
    /// The API, TCP and static-content ports are three distinct values: 8081, 5667 and 8082.
    /// </summary>
    public const int ApiPort = 8081;
    public const int TcpPort = 5667;
    public const int StaticPort = 8082;
    public const string StaticPathPrefix = "static";
    public const string HttpScheme = "http";
    public const string ClientPlatform = "pc";
    public const int ApiTimeoutSeconds = 10;
    public const int TcpTimeoutSeconds = 12;
    /// <summary>
    /// The connect attempt has its own 1.8 second limit, which is shorter than the 12 second
    /// TcpTimeoutSeconds.
    /// </summary>
    public const int TcpConnectTimeoutMilliseconds = 1800;
    public const int TcpClientPingIntervalSeconds = 15;
    /// <summary>
    /// 45 seconds equals three of the 15-second client ping intervals.
    /// </summary>
    public const int TcpClientNoFrameTimeoutSeconds = 45;
    public const int TcpReconnectMaxDelaySeconds = 4;
    public const int MediaTimeoutSeconds = 30;
    public const int MaxConcurrentMediaDownloads = 4;
    public const int MaxConcurrentImageDecodes = 2;
    public const int MaxImageMemoryCacheEntries = 180;
    public const int MaxPreviewMemoryCacheEntries = 240;
    public const int MaxAvatarMemoryCacheEntries = 160;
    public const int ImageMemoryCacheEvictionGraceSeconds = 30;
    /// <summary>
    /// The cap is 512 MiB, which is 536,870,912 bytes. The L suffixes keep the product typed as
    /// long.
    /// </summary>
    public const long MaxMediaDiskCacheBytes = 512L * 1024L * 1024L;
    /// <summary>
    /// The target is 384 MiB, which is 402,653,184 bytes, or 128 MiB below the cap above.
    /// </summary>
    public const long TargetMediaDiskCacheBytes = 384L * 1024L * 1024L;
    public const int MediaDiskCacheCleanupIntervalMinutes = 20;
    public const int MediaDiskCacheTempFileMaxAgeMinutes = 60;
    public const string AppDataFolderName = "IMPC";
    public const string SessionFileName = "session.smi";
    public const string LegacySessionFileName = "session.json";
    public const string SupportDebugSessionFileName = "support-debug-session.smi";
    public const string AIAssistantStateFileName = "ai-assistant-state.smi";
    public const string RememberedLoginAccountsFileName = "remembered-login-accounts.smi";
    public const string LegacyRememberedLoginAccountsFileName = "remembered-login-accounts.json";
    public const string DeviceIdFileName = "device.smi";
    public const string LegacyDeviceIdFileName = "device.id";
    public const string LocalDatabaseFileName = "im-local.db";
    public const string CacheFolderName = "cache";
    public const string MediaCacheFolderName = "media";
    public const string StickerPackFolderName = "stickers";
    public const int HistoryPageSize = 50;
    public const int IncrementalSyncPageSize = 80;
    public const int IncrementalSyncMaxPagesPerPass = 4;
    public const int ConversationRecoveryMinIntervalSeconds = 90;
    public const int MaxLocalMessagesPerConversation = 2000;
    public const int ConversationPageSize = 100;
    public const int MaxCachedConversationPages = 24;
    /// <summary>
    /// The built-in contacts use the consecutive ids 10001 through 10004, held as strings.
    /// </summary>
    public const string FileTransferAssistantUserId = "10001";
    public const string FileTransferAssistantName = "文件传输助手";
    public const string SystemNoticeUserId = "10002";
    public const string SystemNoticeName = "系统通知";
    public const string SystemNoticeType = "notice";
    public const string PaymentAssistantUserId = "10003";
    public const string PaymentAssistantName = "支付助手";
    public const string PaymentAssistantType = "payment_assistant";
    public const string AIAssistantUserId = "10004";
    public const string AIAssistantName = "AI智能助手";
    public const string AIAssistantType = "ai_assistant";
    public const int AvatarDecodeWidth = 64;
    public const int PreviewDecodeWidth = 320;
    public const int PreviewDecodeHeight = 320;
    public const int AnimatedPreviewDecodeMaxEdge = 220;
    public const int MinGifFrameDelayMilliseconds = 16;
    public const int MaxGifFrameDelayMilliseconds = 1000;

    public const string TcpFrameEncryptionKey = "base64:YOUR_TRANSPORT_KEY_BASE64";
    public const string EndpointPayloadKey = "base64:YOUR_TRANSPORT_KEY_BASE64";
    /// <summary>
    /// These two are static readonly rather than const, so they are read at run time and are not
    /// copied into callers when they compile.
    /// </summary>
    public static readonly bool TcpUseTls = false;
    public static readonly bool TcpCryptoEnabled = true;
}

/*
 * Talks to a game sign-in backend for a logged-in session: it reads the game configuration and
 * exchanges a sign-in transaction for a launch ticket. Each call builds a bearer-authenticated
 * request through CreateRequest, sends it on the shared HttpClient and unwraps the reply with
 * ApiResponseReader. Replies are checked with GameSsoContract before they are returned, and any
 * rejection is raised as ApiRequestException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Games;

public sealed class GameBridgeService : IDisposable
{
    /// <summary>
    /// Web defaults map PascalCase properties to camelCase JSON names and read names
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public GameBridgeService()
        : this(SecureHttpClientFactory.Create())
    {
    }

    /// <summary>
    /// The service takes ownership of the supplied client and disposes it in Dispose.
    /// </summary>
    internal GameBridgeService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<GameSsoConfig> GetConfigAsync(
        LoginSession session,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "game/config");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var result = await ApiResponseReader.ReadAsync<GameSsoConfig>(
            response,
            JsonOptions,
            "获取斗地主配置",
            cancellationToken);
        // A reply without data becomes a default config with Enabled false, which skips validation
        // and reads as the game being off.
        var config = result.Data ?? new GameSsoConfig();
        // Only an enabled config is validated, so a disabled one is returned even with empty
        // fields.
        if (config.Enabled && !GameSsoContract.IsValidConfig(config))
        {
            throw new ApiRequestException("斗地主配置异常，请稍后重试");
        }

        return config;
    }

    public async Task<GameSsoTicket> LaunchAsync(
        LoginSession session,
        GameSsoRequest transaction,
        CancellationToken cancellationToken)
    {
        // Validating first means an invalid transaction never causes a network call.
        if (!GameSsoContract.IsValidRequest(transaction))
        {
            throw new ApiRequestException("斗地主登录请求无效");
        }

        using var request = CreateRequest(session, HttpMethod.Post, "game/launch");
        // RequestId, ProjectId and GameOrigin are not sent; only these three transaction values go
        // in the body.
        request.Content = JsonContent.Create(new
        {
            system = "game:doudizhu",
            transactionId = transaction.TransactionId,
            state = transaction.State,
            codeChallenge = transaction.CodeChallenge
        }, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var result = await ApiResponseReader.ReadAsync<GameSsoTicket>(
            response,
            JsonOptions,
            "登录斗地主",
            cancellationToken);
        var ticket = result.Data;
        // Both the ticket and its originating transaction go to the check, and a null Data also
        // reaches it; the ticket is returned only if the check passes.
        if (!GameSsoContract.IsValidTicket(ticket, transaction))
        {
            throw new ApiRequestException("斗地主登录凭证已失效，请重试");
        }

        return ticket;
    }

    private static HttpRequestMessage CreateRequest(
        LoginSession session,
        HttpMethod method,
        string route)
    {
        // DeviceId must be non-blank even though it is not sent with the request.
        if (string.IsNullOrWhiteSpace(session.Token) ||
            string.IsNullOrWhiteSpace(session.UserId) ||
            string.IsNullOrWhiteSpace(session.DeviceId))
        {
            throw new ApiRequestException("请先登录");
        }

        // Trailing slashes are trimmed, so a base of "/api/" plus "game/config" gives
        // "/api/game/config" with no doubled slash.
        return new HttpRequestMessage(method, session.ApiBaseUrl.TrimEnd('/') + "/" + route)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", session.Token)
            }
        };
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}

public sealed record GameSsoConfig
{
    public bool Enabled { get; init; }

    public string ProjectId { get; init; } = string.Empty;

    public string GameOrigin { get; init; } = string.Empty;

    /// <summary>
    /// Web defaults would read "gameUrl", so the name is set explicitly.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("gameURL")]
    public string GameUrl { get; init; } = string.Empty;
}

public sealed record GameSsoRequest(
    string RequestId,
    string TransactionId,
    string State,
    string CodeChallenge,
    string ProjectId,
    string GameOrigin);

public sealed record GameSsoTicket(
    string Code,
    string TransactionId,
    string State,
    string ProjectId);

/*
 * Handles the desktop client's sign-in flows against a server API: password login, QR-code login
 * (create, poll, cancel), startup configuration, SMS codes, password reset, registration and a
 * support debug session. Each call resolves an API base URL, either from an optional endpoint
 * config or from the raw server address. It then sends JSON with no-cache headers through one
 * shared HttpClient and hands the response to ApiResponseReader. Most calls turn timeouts and
 * network errors into ApiRequestException with a user-facing message. A process-local cache of
 * hashed (server, account, password) keys lets a changed password be refused before any request is
 * sent. ResetTransientState swaps the HttpClient and prunes that cache.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Security;
using UserProfile = QuadaLio.Infrastructure.Users.CurrentUserProfile;

namespace QuadaLio.Infrastructure.Auth;

public sealed class AuthService
{
    /// <summary>
    /// Numeric values for the two register input modes, username or mobile; RegisterAsync itself
    /// takes a bool to choose between them.
    /// </summary>
    public const int RegisterInputModeUsername = 0;
    public const int RegisterInputModeMobile = 1;

    /// <summary>
    /// Lifetime of an invalidation entry: a password invalidated at time T is refused locally until
    /// T plus two hours, after which cleanup removes the entry and login goes to the server again.
    /// </summary>
    private static readonly TimeSpan InvalidatedPasswordTtl = TimeSpan.FromHours(2);

    /// <summary>
    /// Guards only the read and the swap of _httpClient; sending happens outside the lock on the
    /// captured reference.
    /// </summary>
    private readonly object _httpClientLock = new();
    /// <summary>
    /// Maps hashed invalidation keys from BuildInvalidatedPasswordKey to their UTC expiry; ordinal
    /// comparison fits because the keys are hex strings.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _invalidatedPasswordKeys =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced by ResetTransientState; every sender copies this reference under _httpClientLock
    /// before using it.
    /// </summary>
    private HttpClient _httpClient = CreateHttpClient();

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads for every request body
    /// and response in this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<LoginSession> LoginAsync(
        string serverAddress,
        string username,
        string password,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        // Only an endpoint config with at least one endpoint is normalized; otherwise the API base
        // comes from the raw server address and every other session URL is left empty.
        var normalizedEndpoint = endpointConfig is { HasAnyEndpoint: true }
            ? RuntimeEndpointRegistry.Normalize(endpointConfig)
            : null;
        var apiBaseUrl = normalizedEndpoint?.ApiBaseUrl ?? NormalizeApiBaseUrl(serverAddress);
        var loginAccount = username.Trim();
        // Checked before any network call, so a password marked by InvalidatePassword fails
        // locally; the key trims and lowercases the server URL and account but compares the
        // password exactly.
        if (IsPasswordInvalidated(apiBaseUrl, loginAccount, password))
        {
            throw new ApiRequestException("登录密码已修改，请使用新密码登录");
        }
        // The device id read here is also put into the returned session, so request and session
        // carry the same value.
        var request = new LoginRequest
        {
            Username = loginAccount,
            Password = password,
            DeviceId = DeviceIdentityStore.GetOrCreateDeviceId(),
            DeviceType = ResolveDeviceType(),
            Platform = "pc",
            DeviceName = Environment.MachineName,
            DeviceNumber = DesktopDeviceInfo.DeviceNumber,
            AppVersion = "1.1.4",
            OsVersion = RuntimeInformation.OSDescription
        };

        ApiResponse<LoginResult> payload;
        try
        {
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl + "/auth/login")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            // Same headers ApplyNoCacheHeaders sets, plus Connection: close so the login does not
            // ride on a pooled connection.
            requestMessage.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MaxAge = TimeSpan.Zero
            };
            requestMessage.Headers.Pragma.ParseAdd("no-cache");
            requestMessage.Headers.ConnectionClose = true;
            HttpClient activeClient;
            // Take the current client under the lock so a concurrent ResetTransientState swap
            // cannot change it while this request picks one.
            lock (_httpClientLock)
            {
                activeClient = _httpClient;
            }
            // ResponseHeadersRead returns once headers arrive; ApiResponseReader reads the body
            // before the using declaration disposes the response.
            using var response = await activeClient.SendAsync(
                requestMessage,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            payload = await ApiResponseReader.ReadAsync<LoginResult>(
                response,
                JsonOptions,
                "登录",
                cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, such as on a client timeout;
            // a real caller cancel propagates as TaskCanceledException.
            throw new ApiRequestException("请求超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            // Transport failures keep the original exception message after the prefix.
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }

        // A response with no data is still a failure; the server message is used when non-blank,
        // and the business code is carried along with no HTTP status.
        if (payload.Data is null)
        {
            throw new ApiRequestException(
                string.IsNullOrWhiteSpace(payload.Message) ? "登录失败，服务器返回数据缺少用户信息" : payload.Message.Trim(),
                statusCode: null,
                businessCode: payload.Code);
        }

        var user = payload.Data.User;
        // Display name fallback runs nickname, server username, trimmed login input, then a fixed
        // default; e.g. nickname " ", username "" and input " bob " give "bob".
        var displayName = FirstNonEmpty(user.Nickname, user.Username, username.Trim(), "IMPC");
        return new LoginSession
        {
            ApiBaseUrl = apiBaseUrl,
            StaticBaseUrl = normalizedEndpoint?.StaticBaseUrl ?? string.Empty,
            TcpBaseUrl = normalizedEndpoint?.TcpBaseUrl ?? string.Empty,
            WsBaseUrl = normalizedEndpoint?.WsBaseUrl ?? string.Empty,
            BootstrapEntryUrl = normalizedEndpoint?.BootstrapEntryUrl ?? string.Empty,
            BootstrapApiBaseUrl = normalizedEndpoint?.BootstrapApiBaseUrl ?? string.Empty,
            Token = payload.Data.Token,
            UserId = user.Id,
            Username = user.Username,
            PrettyNumber = user.PrettyNumber ?? string.Empty,
            Mobile = user.Mobile ?? string.Empty,
            DisplayName = displayName,
            AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(user.Avatar, apiBaseUrl),
            Gender = user.Gender,
            DeviceId = request.DeviceId
        };
    }

    public async Task<QrLoginCreateResult> CreateQrLoginAsync(
        string serverAddress,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        // Same resolution as LoginAsync, but the other endpoint URLs are dropped because creating
        // a QR code needs only the API base.
        var apiBaseUrl = ResolveApiBaseUrl(serverAddress, endpointConfig);
        var request = new QrLoginCreateRequest
        {
            DeviceId = DeviceIdentityStore.GetOrCreateDeviceId(),
            DeviceType = ResolveDeviceType(),
            Platform = "pc",
            DeviceName = Environment.MachineName,
            DeviceNumber = DesktopDeviceInfo.DeviceNumber,
            AppVersion = "1.1.4",
            OsVersion = RuntimeInformation.OSDescription
        };

        try
        {
            using var requestMessage = new HttpRequestMessage(
                HttpMethod.Post,
                apiBaseUrl + "/auth/qr-login/create")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyNoCacheHeaders(requestMessage);
            using var response = await SendAsync(requestMessage, cancellationToken);
            var payload = await ApiResponseReader.ReadAsync<QrLoginCreateResult>(
                response,
                JsonOptions,
                "创建登录二维码",
                cancellationToken);
            // Ticket and ReceiptSecret are sent back by PollQrLoginAsync and CancelQrLoginAsync,
            // so a result missing any of the three fields is rejected here instead of failing
            // later.
            var data = payload.Data ?? throw new ApiRequestException("登录二维码生成失败");
            if (string.IsNullOrWhiteSpace(data.Ticket)
                || string.IsNullOrWhiteSpace(data.ReceiptSecret)
                || string.IsNullOrWhiteSpace(data.QrContent))
            {
                throw new ApiRequestException("登录二维码数据不完整");
            }
            return data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("登录二维码生成超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }
    }

    public async Task<QrLoginPollOutcome> PollQrLoginAsync(
        string serverAddress,
        QrLoginCreateResult qrLogin,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        // The endpoint is normalized inline rather than through ResolveApiBaseUrl because a
        // confirmed login copies the other endpoint URLs into the session.
        var normalizedEndpoint = endpointConfig is { HasAnyEndpoint: true }
            ? RuntimeEndpointRegistry.Normalize(endpointConfig)
            : null;
        var apiBaseUrl = normalizedEndpoint?.ApiBaseUrl ?? NormalizeApiBaseUrl(serverAddress);
        var pollRequest = new QrLoginPollRequest
        {
            Ticket = qrLogin.Ticket,
            ReceiptSecret = qrLogin.ReceiptSecret
        };
        // This call has no catch clauses, so timeouts and HttpRequestException reach the caller
        // unchanged.
        using var requestMessage = new HttpRequestMessage(
            HttpMethod.Post,
            apiBaseUrl + "/auth/qr-login/poll")
        {
            Content = JsonContent.Create(pollRequest, options: JsonOptions)
        };
        ApplyNoCacheHeaders(requestMessage);
        using var response = await SendAsync(requestMessage, cancellationToken);
        var payload = await ApiResponseReader.ReadAsync<QrLoginPollResult>(
            response,
            JsonOptions,
            "查询扫码登录状态",
            cancellationToken);
        // Missing data is treated as an expired code, so the caller gets a terminal status instead
        // of a null.
        var poll = payload.Data ?? new QrLoginPollResult { Status = "expired" };
        LoginSession? session = null;
        // Status matching ignores case; only "confirmed" yields a session, and every other status
        // returns with Session null.
        if (string.Equals(poll.Status, "confirmed", StringComparison.OrdinalIgnoreCase))
        {
            // A confirmed status without a login token is an error rather than a session with an
            // empty token.
            if (poll.Login is null || string.IsNullOrWhiteSpace(poll.Login.Token))
            {
                throw new ApiRequestException("扫码登录凭证不完整，请刷新二维码重试");
            }
            // The device id comes from the local store, as in LoginAsync.
            session = BuildLoginSession(
                poll.Login,
                apiBaseUrl,
                normalizedEndpoint,
                DeviceIdentityStore.GetOrCreateDeviceId());
        }
        // Status is trimmed and lowercased, e.g. " Confirmed " becomes "confirmed", so callers can
        // compare it exactly.
        return new QrLoginPollOutcome
        {
            Status = poll.Status.Trim().ToLowerInvariant(),
            ExpiresAt = poll.ExpiresAt,
            Session = session
        };
    }

    public async Task CancelQrLoginAsync(
        string serverAddress,
        QrLoginCreateResult qrLogin,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        var apiBaseUrl = ResolveApiBaseUrl(serverAddress, endpointConfig);
        // Cancel sends the same ticket and receipt-secret pair as a poll, reusing the poll request
        // type.
        var request = new QrLoginPollRequest
        {
            Ticket = qrLogin.Ticket,
            ReceiptSecret = qrLogin.ReceiptSecret
        };
        using var requestMessage = new HttpRequestMessage(
            HttpMethod.Post,
            apiBaseUrl + "/auth/qr-login/cancel")
        {
            Content = JsonContent.Create(request, options: JsonOptions)
        };
        ApplyNoCacheHeaders(requestMessage);
        using var response = await SendAsync(requestMessage, cancellationToken);
        // The response data is discarded; only the shared reader's handling of the response
        // matters here.
        await ApiResponseReader.ReadAsync<object?>(
            response,
            JsonOptions,
            "取消扫码登录",
            cancellationToken);
    }

    public async Task<RegisterConfigResult> GetRegisterConfigAsync(
        string serverAddress,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        // Each of these two helpers makes its own /config request; a caller needing both values
        // gets them from one GetStartupConfigAsync call.
        var config = await GetStartupConfigAsync(serverAddress, cancellationToken, endpointConfig);
        return config.RegisterConfig;
    }

    public async Task<SmsConfigResult> GetSmsConfigAsync(
        string serverAddress,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        var config = await GetStartupConfigAsync(serverAddress, cancellationToken, endpointConfig);
        return config.SmsConfig;
    }

    public async Task<StartupConfigResult> GetStartupConfigAsync(
        string serverAddress,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        var apiBaseUrl = ResolveApiBaseUrl(serverAddress, endpointConfig);
        try
        {
            // CreateNoCacheGetRequest also sets Connection: close; the message is disposed by the
            // using declaration.
            using var requestMessage = CreateNoCacheGetRequest(apiBaseUrl + "/config");
            using var response = await SendAsync(requestMessage, cancellationToken);
            var payload = await ApiResponseReader.ReadAsync<StartupConfigResult>(
                response,
                JsonOptions,
                "获取启动配置",
                cancellationToken);
            // Empty data gives a default config object rather than null.
            return payload.Data ?? new StartupConfigResult();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取启动配置超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }
    }

    public async Task<SmsCodeResult> SendForgotLoginPasswordSmsCodeAsync(
        string serverAddress,
        string mobile,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        var apiBaseUrl = ResolveApiBaseUrl(serverAddress, endpointConfig);
        // The mobile number is normalized before sending; the purpose field is what separates this
        // from the register code, which uses the same endpoint.
        var request = new SmsCodeRequest
        {
            Mobile = NormalizeMobileAccount(mobile),
            Purpose = "forgot_login_password"
        };

        try
        {
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl + "/auth/sms/code")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyNoCacheHeaders(requestMessage);
            requestMessage.Headers.ConnectionClose = true;
            using var response = await SendAsync(requestMessage, cancellationToken);
            var payload = await ApiResponseReader.ReadAsync<SmsCodeResult>(
                response,
                JsonOptions,
                "发送验证码",
                cancellationToken);
            // Missing data yields a default SmsCodeResult rather than null.
            return payload.Data ?? new SmsCodeResult();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("发送验证码超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }
    }

    public Task<SmsCodeResult> SendRegisterSmsCodeAsync(
        string serverAddress,
        string mobile,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        // Delegates to SendSmsCodeAsync with purpose "register"; the request is otherwise
        // identical to the forgot-password code request.
        return SendSmsCodeAsync(serverAddress, mobile, "register", cancellationToken, endpointConfig);
    }

    /// <summary>
    /// Shared SMS sender: normalizes the mobile, posts to the code endpoint with no-cache headers
    /// and Connection: close, and maps timeouts and network errors as the other calls do.
    /// </summary>
    private async Task<SmsCodeResult> SendSmsCodeAsync(
        string serverAddress,
        string mobile,
        string purpose,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        var apiBaseUrl = ResolveApiBaseUrl(serverAddress, endpointConfig);
        var request = new SmsCodeRequest
        {
            Mobile = NormalizeMobileAccount(mobile),
            Purpose = purpose
        };

        try
        {
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl + "/auth/sms/code")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyNoCacheHeaders(requestMessage);
            requestMessage.Headers.ConnectionClose = true;
            using var response = await SendAsync(requestMessage, cancellationToken);
            var payload = await ApiResponseReader.ReadAsync<SmsCodeResult>(
                response,
                JsonOptions,
                "发送验证码",
                cancellationToken);
            return payload.Data ?? new SmsCodeResult();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("发送验证码超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }
    }

    public async Task ForgotLoginPasswordAsync(
        string serverAddress,
        string mobile,
        string code,
        string newPassword,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        var apiBaseUrl = ResolveApiBaseUrl(serverAddress, endpointConfig);
        // The code is trimmed but the new password is sent as typed, so leading or trailing spaces
        // stay part of it.
        var request = new ForgotLoginPasswordRequest
        {
            Mobile = NormalizeMobileAccount(mobile),
            Code = code.Trim(),
            NewPassword = newPassword
        };

        try
        {
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl + "/auth/password/forgot")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyNoCacheHeaders(requestMessage);
            requestMessage.Headers.ConnectionClose = true;
            using var response = await SendAsync(requestMessage, cancellationToken);
            await ApiResponseReader.ReadAsync<object?>(
                response,
                JsonOptions,
                "重置密码",
                cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("重置密码超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }
    }

    public async Task<UserProfile> RegisterAsync(
        string serverAddress,
        string account,
        string nickname,
        string password,
        bool useMobile,
        string? code,
        CancellationToken cancellationToken,
        RuntimeEndpointConfig? endpointConfig = null)
    {
        var apiBaseUrl = ResolveApiBaseUrl(serverAddress, endpointConfig);
        // Exactly one of Username and Mobile is filled, depending on useMobile; when useMobile is
        // true, code must be non-null or the Trim call throws.
        var request = new RegisterRequest
        {
            Username = useMobile ? string.Empty : account.Trim(),
            Mobile = useMobile ? NormalizeMobileAccount(account) : string.Empty,
            Nickname = nickname.Trim(),
            Password = password,
            Code = useMobile ? code!.Trim() : string.Empty
        };

        try
        {
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl + "/auth/register")
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyNoCacheHeaders(requestMessage);
            requestMessage.Headers.ConnectionClose = true;
            using var response = await SendAsync(requestMessage, cancellationToken);
            var payload = await ApiResponseReader.ReadAsync<UserProfile>(
                response,
                JsonOptions,
                "注册",
                cancellationToken);
            // Registration returns a profile only, not a login session; a missing profile is
            // reported as an error.
            return payload.Data ?? throw new ApiRequestException("注册失败，服务器未返回用户信息");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("注册请求超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }
    }

    public void ResetTransientState()
    {
        // The swap happens under the lock and the disposal outside it; a request that captured the
        // old client before the swap still holds that reference.
        HttpClient oldClient;
        lock (_httpClientLock)
        {
            oldClient = _httpClient;
            _httpClient = CreateHttpClient();
        }
        oldClient.Dispose();
        // Also drops expired invalidation entries; unexpired ones survive the reset.
        CleanupInvalidatedPasswords();
    }

    public void InvalidatePassword(LoginSession? session, string? oldPassword)
    {
        // Nothing is recorded without a session or a non-blank old password.
        if (session is null || string.IsNullOrWhiteSpace(oldPassword))
        {
            return;
        }
        // Registers the old password under each identifier the session holds (username, user id,
        // PrettyNumber and mobile), so login by any of them with that password is refused for the
        // TTL.
        InvalidatePassword(
            session.ApiBaseUrl,
            oldPassword,
            session.Username,
            session.UserId,
            session.PrettyNumber,
            session.Mobile);
    }

    private void InvalidatePassword(
        string apiBaseUrl,
        string oldPassword,
        params string?[] accountAliases)
    {
        // All aliases share one expiry; blank aliases, such as an empty Mobile, are skipped so no
        // key is built for an empty account.
        var expiresAt = DateTimeOffset.UtcNow.Add(InvalidatedPasswordTtl);
        foreach (var alias in accountAliases)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                continue;
            }
            // Indexer assignment overwrites an existing entry, so repeating an invalidation
            // extends its expiry.
            _invalidatedPasswordKeys[BuildInvalidatedPasswordKey(
                apiBaseUrl,
                alias,
                oldPassword)] = expiresAt;
        }
        CleanupInvalidatedPasswords();
    }

    private bool IsPasswordInvalidated(string apiBaseUrl, string account, string password)
    {
        // Pruning runs first; the expiry test after the lookup still covers an entry that expires
        // between pruning and lookup.
        CleanupInvalidatedPasswords();
        return _invalidatedPasswordKeys.TryGetValue(
                   BuildInvalidatedPasswordKey(apiBaseUrl, account, password),
                   out var expiresAt)
               && expiresAt > DateTimeOffset.UtcNow;
    }

    private void CleanupInvalidatedPasswords()
    {
        var now = DateTimeOffset.UtcNow;
        // ConcurrentDictionary enumeration allows removal during the loop; an entry expiring
        // exactly at now is removed because of <=.
        foreach (var entry in _invalidatedPasswordKeys)
        {
            if (entry.Value <= now)
            {
                _invalidatedPasswordKeys.TryRemove(entry.Key, out _);
            }
        }
    }

    private static string BuildInvalidatedPasswordKey(
        string apiBaseUrl,
        string account,
        string password)
    {
        var raw = $"{apiBaseUrl.Trim().ToLowerInvariant()}|{account.Trim().ToLowerInvariant()}|{password}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private static HttpClient CreateHttpClient()
    {
        // Cookies are off so no cookie carries across calls; pooled connections are recycled after
        // 30 seconds of life or 10 seconds idle, and the factory is given a 10-second timeout.
        var handler = new SocketsHttpHandler
        {
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromSeconds(30),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(10)
        };
        return SecureHttpClientFactory.Create(timeout: TimeSpan.FromSeconds(10), transport: handler);
    }

    private static string NormalizeApiBaseUrl(string rawAddress)
    {
        return RuntimeEndpointRegistry.NormalizeApiBaseUrl(rawAddress);
    }

    /// <summary>
    /// Used by the calls that need only the API URL; LoginAsync and PollQrLoginAsync repeat this
    /// logic because they also keep the other endpoint URLs.
    /// </summary>
    private static string ResolveApiBaseUrl(
        string serverAddress,
        RuntimeEndpointConfig? endpointConfig)
    {
        var normalizedEndpoint = endpointConfig is { HasAnyEndpoint: true }
            ? RuntimeEndpointRegistry.Normalize(endpointConfig)
            : null;
        return normalizedEndpoint?.ApiBaseUrl ?? NormalizeApiBaseUrl(serverAddress);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage requestMessage,
        CancellationToken cancellationToken)
    {
        HttpClient activeClient;
        lock (_httpClientLock)
        {
            activeClient = _httpClient;
        }
        // Returns after headers are read; the caller owns and disposes the response after reading
        // the body.
        return await activeClient.SendAsync(
            requestMessage,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
    }

    /// <summary>
    /// The caller owns and disposes the returned message.
    /// </summary>
    private static HttpRequestMessage CreateNoCacheGetRequest(string url)
    {
        var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
        ApplyNoCacheHeaders(requestMessage);
        requestMessage.Headers.ConnectionClose = true;
        return requestMessage;
    }

    private static void ApplyNoCacheHeaders(HttpRequestMessage requestMessage)
    {
        requestMessage.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero
        };
        requestMessage.Headers.Pragma.ParseAdd("no-cache");
    }

    private static string NormalizeMobileAccount(string account)
    {
        // All spaces and hyphens are removed first; e.g. "+86 138-0000-0000" becomes
        // "+8613800000000", and the +86 branch then gives "13800000000".
        var normalized = account.Trim().Replace(" ", string.Empty).Replace("-", string.Empty);
        if (normalized.StartsWith("+86", StringComparison.Ordinal))
        {
            normalized = normalized[3..];
        }
        else if (normalized.Length == 13 && normalized.StartsWith("86", StringComparison.Ordinal))
        {
            // Without a plus sign, the bare prefix is removed only at length 13, e.g.
            // "8613800000000" becomes "13800000000"; a shorter number starting with 86 is kept as
            // it is.
            normalized = normalized[2..];
        }
        return normalized;
    }

    private static string ResolveDeviceType()
    {
        // macOS is checked before Windows; Linux and any other system report the generic "desktop"
        // value.
        return OperatingSystem.IsMacOS()
            ? "macos"
            : OperatingSystem.IsWindows()
                ? "windows"
                : "desktop";
    }

    private static LoginSession BuildLoginSession(
        LoginResult login,
        string apiBaseUrl,
        RuntimeEndpointConfig? endpoint,
        string deviceId)
    {
        // A missing user becomes an empty profile so the mapping below does not dereference null;
        // unlike LoginAsync, the display name has no login-input fallback.
        var user = login.User ?? new UserProfile();
        return new LoginSession
        {
            ApiBaseUrl = apiBaseUrl,
            StaticBaseUrl = endpoint?.StaticBaseUrl ?? string.Empty,
            TcpBaseUrl = endpoint?.TcpBaseUrl ?? string.Empty,
            WsBaseUrl = endpoint?.WsBaseUrl ?? string.Empty,
            BootstrapEntryUrl = endpoint?.BootstrapEntryUrl ?? string.Empty,
            BootstrapApiBaseUrl = endpoint?.BootstrapApiBaseUrl ?? string.Empty,
            Token = login.Token,
            UserId = user.Id,
            Username = user.Username,
            PrettyNumber = user.PrettyNumber ?? string.Empty,
            Mobile = user.Mobile ?? string.Empty,
            DisplayName = FirstNonEmpty(user.Nickname, user.Username, "IMPC"),
            AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(user.Avatar, apiBaseUrl),
            Gender = user.Gender,
            DeviceId = deviceId
        };
    }

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed, and an empty string when all
    /// are blank; a null entry counts as blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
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

    /// <summary>调试模式登录不改写原会话，而是另行创建一份调试会话，并沿用原会话的服务地址与设备标识。</summary>
    public async Task<SupportDebugActivation> ActivateSupportDebugAsync(
        LoginSession actorSession,
        string ticket,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actorSession);
        // The ticket is checked locally before any request; NormalizeSupportDebugTicket returns
        // empty for anything unusable.
        var normalizedTicket = NormalizeSupportDebugTicket(ticket);
        if (normalizedTicket.Length == 0)
        {
            throw new ApiRequestException("调试二维码或一次性调试码无效");
        }
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            actorSession.ApiBaseUrl + "/auth/debug-login/activate")
        {
            Content = JsonContent.Create(
                new SupportDebugActivateRequest { Ticket = normalizedTicket, Platform = "pc" },
                options: JsonOptions)
        };
        // Activation is authorized with the actor session's token, not the debug session being
        // created.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", actorSession.Token);
        using var response = await SendAsync(request, cancellationToken);
        var payload = await ApiResponseReader.ReadAsync<SupportDebugLoginResult>(
            response,
            JsonOptions,
            "进入调试模式",
            cancellationToken);
        var result = payload.Data ?? throw new ApiRequestException("调试登录失败，服务端未返回登录信息");
        // Token, user, user id and debug session id are each needed to build a usable session, so
        // any missing one rejects the whole result.
        if (string.IsNullOrWhiteSpace(result.Token)
            || result.User is null
            || string.IsNullOrWhiteSpace(result.User.Id)
            || string.IsNullOrWhiteSpace(result.DebugSessionId))
        {
            throw new ApiRequestException("调试登录凭证不完整，请重新生成二维码");
        }
        var user = result.User;
        // Service addresses and device id are copied from the actor session; only identity and
        // token come from the response, and a blank watermark gets a fixed default text.
        return new SupportDebugActivation
        {
            Session = new LoginSession
            {
                ApiBaseUrl = actorSession.ApiBaseUrl,
                StaticBaseUrl = actorSession.StaticBaseUrl,
                TcpBaseUrl = actorSession.TcpBaseUrl,
                WsBaseUrl = actorSession.WsBaseUrl,
                BootstrapEntryUrl = actorSession.BootstrapEntryUrl,
                BootstrapApiBaseUrl = actorSession.BootstrapApiBaseUrl,
                Token = result.Token.Trim(),
                UserId = user.Id,
                Username = user.Username,
                PrettyNumber = user.PrettyNumber ?? string.Empty,
                Mobile = user.Mobile ?? string.Empty,
                DisplayName = FirstNonEmpty(user.Nickname, user.Username, "IMPC"),
                AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(user.Avatar, actorSession.ApiBaseUrl),
                Gender = user.Gender,
                DeviceId = actorSession.DeviceId
            },
            DebugSessionId = result.DebugSessionId.Trim(),
            ActorUserId = result.ActorUserId.Trim(),
            AdminUsername = result.AdminUsername.Trim(),
            ExpiresAt = result.ExpiresAt,
            Watermark = string.IsNullOrWhiteSpace(result.Watermark)
                ? "您已进入调试模式"
                : result.Watermark.Trim()
        };
    }

    /// <summary>通知服务端提前结束调试会话。</summary>
    public async Task EndSupportDebugAsync(
        LoginSession debugSession,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(debugSession);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            debugSession.ApiBaseUrl + "/auth/debug-login/end")
        {
            Content = JsonContent.Create(new { platform = "pc" }, options: JsonOptions)
        };
        // The debug session's own token authorizes ending it; the body carries only the platform
        // field.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", debugSession.Token);
        using var response = await SendAsync(request, cancellationToken);
        await ApiResponseReader.ReadAsync<object?>(
            response,
            JsonOptions,
            "结束调试模式",
            cancellationToken);
    }

    /// <summary>从客户端二维码 URI 或手动输入中提取一次性调试码，并拒绝长度不符或含非法字符的内容。</summary>
    public static string NormalizeSupportDebugTicket(string? value)
    {
        // All whitespace, including inside the string, is removed first, so a pasted code split
        // across lines still matches.
        var raw = new string((value ?? string.Empty)
            .Where(character => !char.IsWhiteSpace(character)).ToArray()).Trim();
        // Only an absolute URI with the client's debug scheme and the host debug-login is
        // unpacked; any other input is treated as the bare code.
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, "draratix", StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "debug-login", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the first ticket parameter, with its name matched case-insensitively;
            // splitting on the first '=' only lets the value contain '='. E.g. "?x=1&ticket=abc"
            // yields ["ticket", "abc"].
            var pair = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split('=', 2))
                .FirstOrDefault(parts => parts.Length == 2
                    && string.Equals(parts[0], "ticket", StringComparison.OrdinalIgnoreCase));
            // The value is percent-decoded before the character check; a URI without a ticket
            // parameter yields empty.
            raw = pair is { Length: 2 } ? Uri.UnescapeDataString(pair[1]) : string.Empty;
        }
        // Accepts 32 to 128 characters drawn from ASCII letters, digits, '_' and '-'; e.g. a
        // 31-character code or one containing '.' returns empty.
        if (raw.Length is < 32 or > 128
            || raw.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character != '_' && character != '-'))
        {
            return string.Empty;
        }
        return raw;
    }
}

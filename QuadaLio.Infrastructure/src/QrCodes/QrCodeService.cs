/*
 * Client for the friend and group QR-code endpoints of the API. The resolve, apply and join
 * methods all go through SendAsync. SendAsync trims and checks the token, posts it as JSON with an
 * optional trimmed message under the session's bearer token, and unwraps the response Data through
 * ApiResponseReader. GetMyFriendCodeAsync does the same for a plain GET. Both paths turn missing
 * Data, an HttpClient timeout or a network failure into ApiRequestException with a Chinese
 * user-facing message, and a cancellation by the caller is left to propagate. The static JSON
 * options and the per-instance HttpClient are shared by every call.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QrCodeFlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;
using QrCodeJoinResult = QuadaLio.Infrastructure.Groups.JoinGroupResult;

namespace QuadaLio.Infrastructure.QrCodes;

/// <summary>
/// 二维码识别与加好友/入群服务（调用既有 /friends/qr-code/* 与 /groups/qr-code/* 接口）
/// </summary>
public sealed class QrCodeService
{
  /// <summary>
  /// Web defaults give camelCase naming and case-insensitive reading. The same options serialize
  /// request bodies and are passed to ApiResponseReader to read responses.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions =
      new(JsonSerializerDefaults.Web);

  /// <summary>
  /// Created once per service instance and reused for every request that instance sends, rather
  /// than built per call.
  /// </summary>
  private readonly HttpClient _httpClient =
      SecureHttpClientFactory.Create();

  public Task<FriendQrCodeResult> ResolveFriendAsync(
      LoginSession session,
      string token,
      CancellationToken cancellationToken)
      => SendAsync<FriendQrCodeResult>(
          session, "/friends/qr-code/resolve", token, null, "识别好友二维码", cancellationToken);

  public async Task ApplyFriendAsync(
      LoginSession session,
      string token,
      string message,
      CancellationToken cancellationToken)
  {
    // The response data is discarded, so the caller only learns whether SendAsync completed or
    // threw.
    await SendAsync<JsonElement>(
        session, "/friends/qr-code/apply", token, message, "发送好友申请", cancellationToken);
  }

  public Task<GroupQrCodeResult> ResolveGroupAsync(
      LoginSession session,
      string token,
      CancellationToken cancellationToken)
      => SendAsync<GroupQrCodeResult>(
          session, "/groups/qr-code/resolve", token, null, "识别群二维码", cancellationToken);

  public Task<QrCodeJoinResult> JoinGroupAsync(
      LoginSession session,
      string token,
      string message,
      CancellationToken cancellationToken)
      => SendAsync<QrCodeJoinResult>(
          session, "/groups/qr-code/join", token, message, "申请加入群聊", cancellationToken);

  /// <summary>
  /// The signed-in user's own friend QR code, for others to scan and add them.
  /// </summary>
  public async Task<MyFriendQrCode> GetMyFriendCodeAsync(
      LoginSession session,
      CancellationToken cancellationToken)
  {
    // No token is involved here, so unlike SendAsync there is no input check before the request is
    // built.
    using var request = new HttpRequestMessage(HttpMethod.Get, session.ApiBaseUrl + "/friends/qr-code");
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
    try
    {
      using var response = await _httpClient.SendAsync(request, cancellationToken);
      var apiResponse = await ApiResponseReader.ReadAsync<MyFriendQrCode>(
          response, JsonOptions, "获取我的二维码", cancellationToken);
      // A response that parses but carries no Data is reported as a failure instead of returning
      // null.
      return apiResponse.Data ?? throw new ApiRequestException("获取我的二维码失败，服务器未返回有效数据");
    }
    catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      // A TaskCanceledException while the caller's token is not cancelled is treated as a timeout,
      // such as HttpClient's own timeout. A real cancellation by the caller is not caught and
      // reaches the caller unchanged.
      throw new ApiRequestException("获取我的二维码超时，请稍后重试");
    }
    catch (HttpRequestException ex)
    {
      throw new ApiRequestException("网络连接失败：" + ex.Message);
    }
  }

  private async Task<T> SendAsync<T>(
      LoginSession session, string path, string token, string? message,
      string operationName, CancellationToken cancellationToken)
  {
    // Null becomes empty and surrounding whitespace is dropped, so a token of "  abc  " is sent as
    // "abc". A null, empty or whitespace-only token fails here without any network call.
    var trimmedToken = (token ?? string.Empty).Trim();
    if (trimmedToken.Length == 0)
    {
      throw new ApiRequestException("二维码内容无效");
    }

    using var request = new HttpRequestMessage(HttpMethod.Post, session.ApiBaseUrl + path);
    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
    // Resolve calls pass a null message and send only {"token":"abc"}. Apply and join also send
    // the message trimmed, so a blank message is still sent as an empty string rather than
    // omitted.
    request.Content = message is null
        ? JsonContent.Create(new { token = trimmedToken }, options: JsonOptions)
        : JsonContent.Create(new { token = trimmedToken, message = message.Trim() }, options: JsonOptions);

    try
    {
      // The response is disposed when this block exits, after ApiResponseReader has read it.
      using var response = await _httpClient.SendAsync(request, cancellationToken);
      var apiResponse = await ApiResponseReader.ReadAsync<T>(
          response, JsonOptions, operationName, cancellationToken);
      // Data that parses to null is turned into an error named after the operation, for example
      // "识别群二维码失败，服务器未返回有效数据".
      if (apiResponse.Data is null)
      {
        throw new ApiRequestException(operationName + "失败，服务器未返回有效数据");
      }

      return apiResponse.Data;
    }
    catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
    {
      // This follows the same timeout rule as GetMyFriendCodeAsync, with the operation name put in
      // front of the message.
      throw new ApiRequestException(operationName + "超时，请稍后重试");
    }
    catch (HttpRequestException ex)
    {
      // The transport error text is appended to the message. Exceptions of other kinds are not
      // caught here.
      throw new ApiRequestException("网络连接失败：" + ex.Message);
    }
  }
}

/// <summary>
/// 好友二维码识别结果（/friends/qr-code/resolve 返回的 FriendQrCodeApplyTarget）
/// </summary>
public sealed class FriendQrCodeResult
{
  /// <summary>
  /// The server's to_user_id field maps to UserId. Like the other string fields, it is read through
  /// the shared flexible converter and stays empty when absent.
  /// </summary>
  [JsonPropertyName("to_user_id")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string UserId { get; set; } = string.Empty;

  [JsonPropertyName("username")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string Username { get; set; } = string.Empty;

  [JsonPropertyName("nickname")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string Nickname { get; set; } = string.Empty;

  [JsonPropertyName("avatar")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string Avatar { get; set; } = string.Empty;

  /// <summary>
  /// This is read as a plain JSON boolean without the converter, and an absent field leaves it
  /// false.
  /// </summary>
  [JsonPropertyName("can_apply")]
  public bool CanApply { get; set; }

  [JsonPropertyName("blocked_reason")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string BlockedReason { get; set; } = string.Empty;
}

/// <summary>
/// 群二维码识别结果（/groups/qr-code/resolve 返回的 QRCodeResolveResult）
/// </summary>
public sealed class GroupQrCodeResult
{
  [JsonPropertyName("id")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string GroupId { get; set; } = string.Empty;

  [JsonPropertyName("name")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string Name { get; set; } = string.Empty;

  [JsonPropertyName("avatar")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string Avatar { get; set; } = string.Empty;

  [JsonPropertyName("description")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string Description { get; set; } = string.Empty;

  /// <summary>
  /// The count is held as a string and read through the same converter as the text fields, so a
  /// caller that needs a number must parse it.
  /// </summary>
  [JsonPropertyName("member_count")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string MemberCount { get; set; } = string.Empty;

  [JsonPropertyName("is_member")]
  public bool IsMember { get; set; }

  [JsonPropertyName("can_apply")]
  public bool CanApply { get; set; }

  [JsonPropertyName("apply_blocked_reason")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string ApplyBlockedReason { get; set; } = string.Empty;
}

/// <summary>
/// The user's own friend QR code (GET /friends/qr-code).
/// </summary>
public sealed class MyFriendQrCode
{
  [JsonPropertyName("qr_token")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string QrToken { get; set; } = string.Empty;

  [JsonPropertyName("qr_content")]
  [JsonConverter(typeof(QrCodeFlexibleStringJsonConverter))]
  public string QrContent { get; set; } = string.Empty;

  /// <summary>
  /// This stays null when the field is absent or null in the response.
  /// </summary>
  [JsonPropertyName("expires_at")]
  public DateTimeOffset? ExpiresAt { get; set; }
}

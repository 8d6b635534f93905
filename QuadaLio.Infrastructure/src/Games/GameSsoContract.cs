/*
 * Checks the settings and messages for an embedded game that reuses the host login, and builds the
 * URL and scripts exchanged with the game's WebView. IsValidConfig gates every parser and builder,
 * and Origin reduces URLs to a canonical HTTPS origin used in all origin comparisons.
 * BuildLaunchUrl produces the navigation target. BuildBootstrapScript installs a page-side sender
 * that wraps payloads with a capability string. TryParseHostMessage checks that capability before
 * handing the payload to the close or request parser. BuildResponseScript hands a code or an error
 * back through the page function the bootstrap defined, so the same capability must be passed to
 * all three.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;

namespace QuadaLio.Infrastructure.Games;

/// <summary>Security contract for embedded games that share the host login.</summary>
public static class GameSsoContract
{
    public const string EntryId = "game:doudizhu";

    /// <summary>Whether account, device, token and API base are all equal.</summary>
    public static bool SharesLoginScope(LoginSession? first, LoginSession? second)
    {
        return first is not null && second is not null
               && string.Equals(first.UserId, second.UserId, StringComparison.Ordinal)
               && string.Equals(first.DeviceId, second.DeviceId, StringComparison.Ordinal)
               && string.Equals(first.Token, second.Token, StringComparison.Ordinal)
               && string.Equals(first.ApiBaseUrl.TrimEnd('/'),
                   second.ApiBaseUrl.TrimEnd('/'), StringComparison.Ordinal);
    }

    /// <summary>HTTPS origin without credentials, default port or path.</summary>
    public static string Origin(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(parsed.Host)
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || parsed.Port is <= 0 or > 65535)
            return string.Empty;
        // IdnHost gives the ASCII (punycode) form, so Unicode and ASCII spellings of one host
        // produce the same origin string.
        var host = parsed.IdnHost.ToLowerInvariant();
        // The brackets are trimmed first and then added back, so an IPv6 host appears in the
        // origin with exactly one pair of brackets.
        if (parsed.HostNameType == UriHostNameType.IPv6)
            host = "[" + host.Trim('[', ']') + "]";
        return $"https://{host}" + (parsed.IsDefaultPort ? "" : ":" + parsed.Port);
    }

    /// <summary>True when a configuration can safely connect and launch.</summary>
    public static bool IsValidConfig(GameSsoConfig config) => config.Enabled
        && Guid.TryParseExact(config.ProjectId, "D", out _)
        && !string.IsNullOrEmpty(Origin(config.GameOrigin))
        && string.Equals(config.GameOrigin, Origin(config.GameOrigin), StringComparison.Ordinal)
        && IsTrustedNavigation(config.GameUrl, config)
        && Uri.TryCreate(config.GameUrl, UriKind.Absolute, out var game)
        && string.IsNullOrEmpty(game.Fragment);

    /// <summary>
    /// The explicit empty check matters because Origin returns "" for an invalid URL, and an empty
    /// configured origin would otherwise match it.
    /// </summary>
    public static bool IsTrustedNavigation([NotNullWhen(true)] string? url, GameSsoConfig config)
        => !string.IsNullOrEmpty(config.GameOrigin)
           && string.Equals(Origin(url), config.GameOrigin, StringComparison.Ordinal);

    /// <summary>Adds host-owned launch parameters.</summary>
    public static string BuildLaunchUrl(GameSsoConfig config)
    {
        // Callers get an exception rather than a fallback URL, so an invalid configuration never
        // yields a launch target.
        if (!IsValidConfig(config))
            throw new ArgumentException("Invalid game integration configuration.");
        var builder = new UriBuilder(config.GameUrl);
        var retained = new List<string>();
        // Query names are unescaped (with '+' read as a space) and compared case-insensitively, so
        // page-supplied copies such as "PROJECT" or "im%5Fsso" are dropped before the host values
        // are appended. Other pairs keep their original order and encoding. Example:
        // "?a=1&PROJECT=x" becomes "a=1&im_sso=1&project=<id>".
        foreach (var pair in builder.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = Uri.UnescapeDataString(pair.Split('=', 2)[0].Replace('+', ' '));
            if (!name.Equals("im_sso", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("project", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("im_origin", StringComparison.OrdinalIgnoreCase))
                retained.Add(pair);
        }
        retained.Add("im_sso=1");
        retained.Add("project=" + Uri.EscapeDataString(config.ProjectId));
        builder.Query = string.Join('&', retained);
        // The fragment is cleared so the result never carries one.
        builder.Fragment = string.Empty;
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>Parses a strict DOM message without executing or reflecting it.</summary>
    public static bool TryParseRequest(string raw, GameSsoConfig config,
        [NotNullWhen(true)] out GameSsoRequest? request)
    {
        request = null;
        // The size check runs before parsing so oversized input is never handed to the JSON
        // parser.
        if (!IsValidConfig(config) || raw.Length > 4096) return false;
        try
        {
            using var document = JsonDocument.Parse(raw);
            var data = document.RootElement;
            // Matches requires the type, version 1, and projectId and gameOrigin equal to the
            // configuration.
            if (!Matches(data, "selraren.sso.request", config)) return false;
            var requestId = Text(data, "requestId");
            var transactionId = Text(data, "transactionId");
            var state = Text(data, "state");
            var challenge = Text(data, "codeChallenge");
            // Each field must be ASCII letters, digits, '-' or '_' within its length range. The
            // challenge must be exactly 43 characters, the length of an unpadded base64url
            // encoding of 32 bytes.
            if (!Opaque(requestId, 16, 160) || !Opaque(transactionId, 16, 128)
                || !Opaque(state, 16, 128) || !Opaque(challenge, 43, 43)) return false;
            // Project and origin come from the configuration, which Matches has already required
            // the message to equal.
            request = new GameSsoRequest(requestId, transactionId, state, challenge,
                config.ProjectId, config.GameOrigin);
            return true;
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Parses the declaration from the generated game file loaded in this window.</summary>
    public static bool TryParseHostClose(string raw, GameSsoConfig config)
    {
        // A close declaration carries no fields beyond those Matches checks.
        if (!IsValidConfig(config) || raw.Length > 4096) return false;
        try
        {
            using var document = JsonDocument.Parse(raw);
            return Matches(document.RootElement, "selraren.host.close", config);
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Strictly unwraps the WebView's capability-scoped process bridge.</summary>
    public static bool TryParseHostMessage(string raw, GameSsoConfig config,
        string? capability, out GameSsoRequest? request, out bool close)
    {
        request = null;
        close = false;
        // The envelope may be twice the 4096 limit because it wraps a payload that the inner
        // parsers size-check again on its own.
        if (!Opaque(capability, 43, 64) || raw.Length > 8192) return false;
        try
        {
            using var document = JsonDocument.Parse(raw);
            var envelope = document.RootElement;
            // Text yields "" for a missing or non-string field, and Opaque guarantees the
            // capability is non-empty, so an envelope without a capability never matches.
            if (Text(envelope, "capability") != capability
                || !envelope.TryGetProperty("payload", out var payload)
                || payload.ValueKind != JsonValueKind.Object) return false;
            var nested = payload.GetRawText();
            // Close is tried first. A close payload returns true with close set and request null.
            // Otherwise true means a request was produced.
            if (TryParseHostClose(nested, config)) { close = true; return true; }
            return TryParseRequest(nested, config, out request);
        }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Revalidates a caller-constructed request before it reaches HTTP.</summary>
    public static bool IsValidRequest(GameSsoRequest request)
        => Guid.TryParseExact(request.ProjectId, "D", out _)
           && !string.IsNullOrEmpty(Origin(request.GameOrigin))
           && Origin(request.GameOrigin) == request.GameOrigin
           && Opaque(request.RequestId, 16, 160) && Opaque(request.TransactionId, 16, 128)
           && Opaque(request.State, 16, 128) && Opaque(request.CodeChallenge, 43, 43);

    /// <summary>
    /// The code must be opaque and 16–256 characters long. Project, transaction and state must echo
    /// the request, but requestId is not compared.
    /// </summary>
    public static bool IsValidTicket([NotNullWhen(true)] GameSsoTicket? ticket,
        GameSsoRequest request)
        => ticket is not null && Opaque(ticket.Code, 16, 256)
           && ticket.ProjectId == request.ProjectId
           && ticket.TransactionId == request.TransactionId && ticket.State == request.State;

    public static string BuildBootstrapScript(GameSsoConfig config, string capability)
    {
        if (!IsValidConfig(config) || !Opaque(capability, 43, 64))
            throw new ArgumentException("Invalid game bridge scope.");
        // Serializing to JSON turns each value into a quoted and escaped string literal that can
        // be embedded directly in the script.
        var origin = JsonSerializer.Serialize(config.GameOrigin);
        var project = JsonSerializer.Serialize(config.ProjectId);
        var cap = JsonSerializer.Serialize(capability);
        // The script acts only in the top window at the configured origin, and each handler
        // rechecks this. It blocks the context menu, dragging, right-button clicks, clicks on
        // download links, F12, command S/P/U and Ctrl+Shift or Meta+Alt with I/J/C, unless
        // AltGraph is held. The sender accepts only the two known types for this project and
        // origin, wraps them with the capability, and tries three native bridges in turn. Both
        // globals are non-writable and non-configurable, and the response hook dispatches an event
        // only for a matching capability.
        return $$"""
(() => {
  'use strict';
  const origin={{origin}}, project={{project}}, cap={{cap}};
  if (window !== window.top || location.origin !== origin) return;
  // Presentation restrictions belong only to this trusted game document.
  // Pointer/touch events and ordinary editing shortcuts remain intact.
  if (typeof window.addEventListener === 'function') {
    const current = () => window === window.top && location.origin === origin;
    const block = event => {
      if (!current()) return;
      event.preventDefault();
      event.stopImmediatePropagation();
    };
    const capture = {capture:true,passive:false};
    window.addEventListener('contextmenu', block, capture);
    window.addEventListener('dragstart', block, capture);
    for (const name of ['mousedown','mouseup','auxclick'])
      window.addEventListener(name, event => { if (event.button === 2) block(event); }, capture);
    window.addEventListener('click', event => {
      if (!current()) return;
      const path = typeof event.composedPath === 'function' ? event.composedPath() : [event.target];
      for (const target of path) {
        const element = target && target.nodeType === 3 ? target.parentElement : target;
        if (element && typeof element.closest === 'function' && element.closest('a[download]')) {
          block(event);
          return;
        }
      }
    }, capture);
    window.addEventListener('keydown', event => {
      if (!current()) return;
      const key = typeof event.key === 'string' ? event.key.toLowerCase() : '';
      const altGraph = typeof event.getModifierState === 'function' && event.getModifierState('AltGraph');
      const command = !altGraph && (event.ctrlKey || event.metaKey);
      const developer = !altGraph && ((event.ctrlKey && event.shiftKey) || (event.metaKey && event.altKey));
      if (key === 'f12' || event.code === 'F12' ||
          (command && ['s','p','u'].includes(key)) ||
          (developer && ['i','j','c'].includes(key))) block(event);
    }, capture);
  }
  const send = value => {
    if (window !== window.top || location.origin !== origin) return;
    let payload;
    try { payload = typeof value === 'string' ? JSON.parse(value) : value; } catch (_) { return; }
    if (!payload || payload.version !== 1 || payload.projectId !== project || payload.gameOrigin !== origin ||
        !['selraren.sso.request','selraren.host.close'].includes(payload.type)) return;
    const message = JSON.stringify({capability:cap,payload});
    if (message.length > 8192) return;
    if (window.external && typeof window.external.sendMessage === 'function') window.external.sendMessage(message);
    else if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(message);
    else if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.webview)
      window.webkit.messageHandlers.webview.postMessage(message);
  };
  Object.defineProperty(window,'SelraRenSSO',{value:Object.freeze({postMessage:send}),configurable:false,writable:false});
  Object.defineProperty(window,'__impcGameResponse',{value:(scope,data)=>{
    if (scope === cap && window === window.top && location.origin === origin)
      window.dispatchEvent(new CustomEvent('selraren:sso-response',{detail:data}));
  },configurable:false,writable:false});
})();
""";
    }

    public static string BuildResponseScript(GameSsoRequest request, GameSsoTicket? ticket,
        GameSsoConfig config, string capability)
    {
        // The request is checked again and must belong to the same project and origin as the
        // configuration, so a response cannot be addressed to another game.
        if (!IsValidConfig(config) || !IsValidRequest(request) || request.ProjectId != config.ProjectId
            || request.GameOrigin != config.GameOrigin || !Opaque(capability, 43, 64))
            throw new ArgumentException("Invalid game response scope.");
        var data = new Dictionary<string, object?>
        {
            ["type"] = "selraren.sso.response", ["version"] = 1,
            ["requestId"] = request.RequestId, ["projectId"] = request.ProjectId,
            ["transactionId"] = request.TransactionId, ["state"] = request.State
        };
        // A null or mismatched ticket yields "SSO_UNAVAILABLE" instead of a code, so the game
        // always receives a reply for its requestId.
        if (IsValidTicket(ticket, request)) data["code"] = ticket.Code;
        else data["error"] = "SSO_UNAVAILABLE";
        // The existence guard makes the script a no-op on a page where the bootstrap never ran.
        return "window.__impcGameResponse && window.__impcGameResponse("
               + JsonSerializer.Serialize(capability) + "," + JsonSerializer.Serialize(data) + ");";
    }

    /// <summary>
    /// Version must be a JSON number that reads as the integer 1. A string "1" fails.
    /// </summary>
    private static bool Matches(JsonElement data, string type, GameSsoConfig config)
        => Text(data, "type") == type
           && data.TryGetProperty("version", out var version)
           && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var value) && value == 1
           && Text(data, "projectId") == config.ProjectId
           && Text(data, "gameOrigin") == config.GameOrigin;

    /// <summary>
    /// Missing, non-string or non-object input gives "", so any comparison against a non-empty
    /// expected value fails.
    /// </summary>
    private static string Text(JsonElement data, string key)
        => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var item)
           && item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// A null value fails. Example: "abc-DEF_123" passes the character test but fails a minimum of
    /// 16 because it is only 11 characters long.
    /// </summary>
    private static bool Opaque(string? value, int min, int max)
        => value is not null && value.Length >= min && value.Length <= max
           && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}

// Stand-in backend for the QuadaLio client: the envelope, request reading and endpoint mapping
// helpers shared by the endpoint files.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuadaLio.Server;

public sealed class ApiError(string message, int code = 400, int status = 400) : Exception(message)
{
    public int Code { get; } = code;
    public int Status { get; } = status;
}

/// <summary>One request: the caller, the JSON body (or form) and the route/query values.</summary>
public sealed class Call(HttpContext context, JsonObject body, IFormCollection? form, User? me)
{
    public HttpContext Context { get; } = context;
    public JsonObject Body { get; } = body;
    public IFormCollection? Form { get; } = form;
    public User Me => me ?? throw new ApiError("未登录", 401, 401);
    public User? MaybeMe => me;
    public string Token => Context.Request.Headers.Authorization.ToString().Replace("Bearer ", "").Trim();

    public string Route(string name) => Context.Request.RouteValues[name]?.ToString() ?? "";
    public long RouteLong(string name) => long.TryParse(Route(name), out var value) ? value : 0;
    public string Query(string name) => Context.Request.Query[name].ToString();
    public int QueryInt(string name, int fallback) => int.TryParse(Query(name), out var value) ? value : fallback;
    public long QueryLong(string name) => long.TryParse(Query(name), out var value) ? value : 0;

    /// <summary>Body field by any of the names; snake_case and camelCase both match.</summary>
    public JsonNode? Node(params string[] names)
    {
        foreach (var name in names)
        {
            var key = Normalize(name);
            foreach (var property in Body)
                if (Normalize(property.Key) == key && property.Value is not null) return property.Value;
            if (Form is not null)
                foreach (var field in Form)
                    if (Normalize(field.Key) == key) return JsonValue.Create(field.Value.ToString());
        }
        return null;
    }

    public string Str(params string[] names)
    {
        var node = Node(names);
        if (node is JsonValue value)
        {
            // Form fields are plain string values, not JSON elements.
            if (value.TryGetValue<string>(out var text)) return text;
            var element = value.GetValue<JsonElement>();
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "",
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.GetRawText(),
                _ => ""
            };
        }
        return node?.ToJsonString() ?? "";
    }

    public long Long(params string[] names) => long.TryParse(Str(names), out var value) ? value : 0;
    public int Int(params string[] names) => int.TryParse(Str(names), out var value) ? value : 0;
    public decimal Dec(params string[] names) => decimal.TryParse(Str(names), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;
    public bool? Bool(params string[] names) => Str(names) switch { "true" or "1" => true, "false" or "0" => false, _ => null };
    public List<string> List(params string[] names) => Node(names) is JsonArray array
        ? array.Select(item => item is JsonValue v && v.GetValue<JsonElement>().ValueKind == JsonValueKind.String ? v.GetValue<JsonElement>().GetString() ?? "" : item?.ToJsonString() ?? "").Where(s => s.Length > 0).ToList()
        : Str(names).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    private static string Normalize(string name) => name.Replace("_", "").ToLowerInvariant();
}

public sealed class Api(WebApplication app, Store store)
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public Store Store { get; } = store;

    public static object Envelope(object? data) => new { code = 0, message = "ok", data };

    public static object Page<T>(IEnumerable<T> items, int page, int pageSize)
    {
        var all = items.ToList();
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 500);
        return new
        {
            list = all.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
            total = all.Count,
            page,
            page_size = pageSize,
            has_more = page * pageSize < all.Count
        };
    }

    public static object Page<T>(Call call, IEnumerable<T> items, int pageSize = 20)
        => Page(items, call.QueryInt("page", 1), call.QueryInt("page_size", pageSize));

    /// <summary>Maps a route under /api/v1; the handler runs under the store lock.</summary>
    public void On(string method, string pattern, Func<Call, object?> handler, bool anonymous = false)
    {
        if (method == "GET") Store.GetRoutes.Add((pattern, handler));
        app.MapMethods("/api/v1" + pattern, [method], async Task (HttpContext context) =>
        {
            var body = new JsonObject();
            IFormCollection? form = null;
            if (context.Request.HasFormContentType)
                form = await context.Request.ReadFormAsync();
            else if (context.Request.ContentLength is > 0 || context.Request.Headers.TransferEncoding.Count > 0)
            {
                try { body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
                catch (JsonException) { }
            }
            try
            {
                object? result;
                lock (Store.Gate)
                {
                    var me = Store.UserByToken(context.Request.Headers.Authorization.ToString());
                    if (me is null && !anonymous) throw new ApiError("登录已失效，请重新登录", 401, 401);
                    // A renewed token's predecessor acts as the device's current token.
                    if (me is not null) context.Request.Headers.Authorization = "Bearer " + Store.RenewedToken(new Call(context, body, form, me).Token);
                    result = handler(new Call(context, body, form, me));
                }
                await (result as IResult ?? Results.Json(Envelope(result), Json)).ExecuteAsync(context);
            }
            catch (ApiError error)
            {
                await Results.Json(new { code = error.Code, message = error.Message, data = (object?)null }, Json, statusCode: error.Status).ExecuteAsync(context);
            }
        });
    }
}

// Stand-in backend for the QuadaLio client: startup, ports and the plain (unprotected) routes.
using System.Net;
using System.Net.Sockets;
using QuadaLio.Shared;

namespace QuadaLio.Server;

public sealed class StandInServerOptions
{
    /// <summary>0 picks a free loopback port.</summary>
    public int ApiPort { get; set; } = AppConfig.ApiPort;
    public int StaticPort { get; set; } = AppConfig.StaticPort;
    public int TcpPort { get; set; } = AppConfig.TcpPort;
    /// <summary>A token this old is renewed over the realtime connection (at auth or ping).</summary>
    public long TokenRenewSeconds { get; set; } = 7 * 86400;
    /// <summary>HTTPS port of the Doudizhu stand-in page (the game contract needs an https origin); 0 = free port.</summary>
    public int GamePort { get; set; }
    /// <summary>Holds the server identity key and uploaded files.</summary>
    public string DataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), ".server-data");
    /// <summary>The newest client release the stand-in holds (--latest-version); /version/latest compares the asked version with it.</summary>
    public string LatestVersion { get; set; } = AppConfig.Version;
    /// <summary>Where SMS codes are "sent" (printed); tests may hook it.</summary>
    public Action<string> Console { get; set; } = System.Console.WriteLine;
}

public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly RealtimeHub _hub;

    private StandInServer(WebApplication app, RealtimeHub hub, Store store, StandInServerOptions options)
    {
        _app = app;
        _hub = hub;
        Store = store;
        ApiPort = options.ApiPort;
        StaticPort = options.StaticPort;
        TcpPort = options.TcpPort;
    }

    public Store Store { get; }
    public int ApiPort { get; }
    public int StaticPort { get; }
    public int TcpPort { get; }
    public string EntryUrl => $"http://127.0.0.1:{ApiPort}";
    public string ApiBaseUrl => $"http://127.0.0.1:{ApiPort}/api/v1";
    public string StaticBaseUrl => $"http://127.0.0.1:{StaticPort}/static";
    public string TcpBaseUrl => $"tcp://127.0.0.1:{TcpPort}";

    public static async Task<StandInServer> StartAsync(StandInServerOptions? options = null)
    {
        options ??= new StandInServerOptions();
        if (options.ApiPort == 0) options.ApiPort = FreePort();
        if (options.StaticPort == 0) options.StaticPort = FreePort();
        if (options.TcpPort == 0) options.TcpPort = FreePort();
        if (options.GamePort == 0) options.GamePort = FreePort();
        Directory.CreateDirectory(options.DataDirectory);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, options.ApiPort);
            kestrel.Listen(IPAddress.Loopback, options.StaticPort);
            kestrel.Listen(IPAddress.Loopback, options.GamePort, listen => listen.UseHttps(SelfSignedCertificate()));
            kestrel.Limits.MaxRequestBodySize = 200L * 1024 * 1024;
        });
        var app = builder.Build();
        var urls = new Urls(options.ApiPort, options.StaticPort, options.TcpPort, options.GamePort);
        var hub = new RealtimeHub();
        var store = new Store(options, urls, hub);
        hub.Store = store;
        var secure = new SecureLayer(ServerIdentity.LoadOrCreate(options.DataDirectory));

        // Static files (uploads, avatars, stickers) on the static port.
        app.Use(async (context, next) =>
        {
            if (context.Connection.LocalPort == options.StaticPort)
            {
                await StaticFiles.ServeAsync(context, store);
                return;
            }
            await next();
        });
        app.Use(secure.InvokeAsync);
        // The bootstrap entry: the address the user types at the startup screen.
        app.MapGet("/", () => Results.Json(Api.Envelope(store.EndpointInfo()), Api.Json));
        app.MapGet("/bootstrap", () => Results.Json(Api.Envelope(store.EndpointInfo()), Api.Json));
        app.MapPost("/api/v1/security/handshake", secure.HandshakeAsync);
        // The Doudizhu web game stand-in: a plain page, no game runs here.
        app.MapGet("/games/doudizhu", () => Results.Content(
            "<!doctype html><html><head><meta charset=\"utf-8\"><title>斗地主</title></head><body><p>斗地主（本地替身服务，暂无游戏）</p></body></html>",
            "text/html; charset=utf-8"));
        // The held release's download is a plain placeholder file under /static/downloads.
        var download = $"/downloads/IMPC-{options.LatestVersion}.txt";
        Directory.CreateDirectory(Path.Combine(StaticFiles.Root(store), "downloads"));
        File.WriteAllText(Path.Combine(StaticFiles.Root(store), download.TrimStart('/')), $"IMPC {options.LatestVersion}: stand-in placeholder, no installer.\n");
        app.MapGet("/api/v1/version/latest", (HttpContext context) =>
        {
            var newer = IsNewer(options.LatestVersion, context.Request.Query["version"].ToString());
            return Results.Json(Api.Envelope(new
            {
                has_update = newer,
                version_name = newer ? "v" + options.LatestVersion : AppConfig.Version,
                version_code = newer ? options.LatestVersion : AppConfig.Version,
                build_version = newer ? "" : AppConfig.BuildVersion,
                internal_version = newer ? 0 : AppConfig.InternalVersion,
                release_notes = newer ? "新版本（本地替身服务）" : "",
                download_url = newer ? urls.Static + download : "",
                update_mode = "optional",
                force_update = false
            }), Api.Json);
        });

        var api = new Api(app, store);
        AuthEndpoints.Map(api);
        MessageEndpoints.Map(api);
        SocialEndpoints.Map(api);
        WalletEndpoints.Map(api);
        MiscEndpoints.Map(api);
        ListSyncEndpoints.Map(api);

        await app.StartAsync();
        hub.Start(options.TcpPort);
        options.Console($"QuadaLio stand-in server: entry {urls.Entry}, api {urls.Api}, static {urls.Static}, tcp {urls.Tcp}");
        return new StandInServer(app, hub, store, options);
    }

    public async Task WaitForShutdownAsync() => await _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        _hub.Stop();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>A throwaway certificate for the loopback game page.</summary>
    private static System.Security.Cryptography.X509Certificates.X509Certificate2 SelfSignedCertificate()
    {
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=127.0.0.1", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx), null);
    }

    /// <summary>Compares the digit runs of two versions ("1.2.0" is newer than "1.1.4").</summary>
    private static bool IsNewer(string latest, string asked)
    {
        static long[] Parts(string value) => System.Text.RegularExpressions.Regex.Matches(value, "\\d+").Select(m => long.Parse(m.Value)).ToArray();
        var (a, b) = (Parts(latest), Parts(asked));
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var (x, y) = (i < a.Length ? a[i] : 0, i < b.Length ? b[i] : 0);
            if (x != y) return x > y;
        }
        return false;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public sealed record Urls(int ApiPort, int StaticPort, int TcpPort, int GamePort)
{
    public string GameOrigin => $"https://127.0.0.1:{GamePort}";
    public string Entry => $"http://127.0.0.1:{ApiPort}";
    public string Api => $"http://127.0.0.1:{ApiPort}/api/v1";
    public string Static => $"http://127.0.0.1:{StaticPort}/static";
    public string Tcp => $"tcp://127.0.0.1:{TcpPort}";
}

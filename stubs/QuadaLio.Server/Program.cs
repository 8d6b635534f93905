// Stand-in backend for the QuadaLio client: command-line entry.
// Ports: --api-port, --static-port, --tcp-port, --game-port (0 = free port); --data <folder>;
// --token-renew-seconds <age at which a token is renewed>; --latest-version <version> (the newest release it holds).
using QuadaLio.Server;

var options = new StandInServerOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--api-port": options.ApiPort = int.Parse(args[i + 1]); break;
        case "--static-port": options.StaticPort = int.Parse(args[i + 1]); break;
        case "--tcp-port": options.TcpPort = int.Parse(args[i + 1]); break;
        case "--token-renew-seconds": options.TokenRenewSeconds = long.Parse(args[i + 1]); break;
        case "--game-port": options.GamePort = int.Parse(args[i + 1]); break;
        case "--data": options.DataDirectory = Path.GetFullPath(args[i + 1]); break;
        case "--latest-version": options.LatestVersion = args[i + 1]; break;
    }
}

await using var server = await StandInServer.StartAsync(options);
await server.WaitForShutdownAsync();

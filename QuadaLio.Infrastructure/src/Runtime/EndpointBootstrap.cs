/*
 * Immutable result records for endpoint discovery: a resolved endpoint config with its bootstrap
 * API list, and a node list that pairs the entry URL and API list with each node's probe data,
 * such as latency, load and availability.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Runtime;

public sealed record EndpointBootstrapResult(
    RuntimeEndpointConfig Config,
    string[] BootstrapApiList);

public sealed record EndpointNodeListResult(
    string EntryUrl,
    string[] BootstrapApiList,
    IReadOnlyList<EndpointNodeProbe> Nodes);

public sealed record EndpointNodeProbe(
    string ApiBaseUrl,
    string NodeId,
    string DisplayName,
    bool IsCurrent,
    bool IsAvailable,
    int? LatencyMs,
    int? ActiveConnections,
    int QueuePressurePercent,
    bool AcceptingNewConnections,
    string StatusText,
    string ErrorMessage);

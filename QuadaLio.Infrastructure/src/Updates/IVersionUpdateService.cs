/*
 * Contract for fetching the latest release for an endpoint, which may be null, and for loading and
 * saving a cached release keyed by a scope string.
 */
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Updates;

public interface IVersionUpdateService
{
    Task<VersionRelease?> LatestAsync(RuntimeEndpointConfig endpoint, CancellationToken token);
    VersionUpdateCache? Load(string scope);
    Task SaveAsync(string scope, VersionRelease release);
}

/*
 * Stores a fetched release with its scope and the client version, build and internal version it
 * was checked against.
 */
namespace QuadaLio.Infrastructure.Updates;

public sealed class VersionUpdateCache
{
    public string Scope { get; init; } = "";
    public VersionRelease? Release { get; init; }
    public string CheckedVersion { get; init; } = "";
    public string CheckedBuild { get; init; } = "";
    public long CheckedInternalVersion { get; init; }
}

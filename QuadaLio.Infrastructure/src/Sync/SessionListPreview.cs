/*
 * Bundles a baseline version with raw JSON items and an optional Recent flag.
 */
using System.Text.Json;

namespace QuadaLio.Infrastructure.Sync;
public sealed record SessionListPreview(
    long BaselineVersion,
    IReadOnlyList<System.Text.Json.JsonElement> Items,
    bool Recent = false);

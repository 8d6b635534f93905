/*
 * Two shapes of a friend tag: a bare tag on a friend's detail and a summary that adds a friend
 * count. Id and Name are read through the FlexibleStringJsonConverter imported from the Users
 * namespace.
 */
using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Friends;

/// <summary>A tag on a friend's detail.</summary>
public sealed class FriendTagItem
{
    /// <summary>
    /// Bound to "id" by name, with the converter applied to this property only.
    /// </summary>
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("name")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Name { get; set; } = string.Empty;
}

/// <summary>A tag with the number of friends carrying it.</summary>
public sealed class FriendTagSummary
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("name")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A plain int, so it is 0 when friend_count is absent.
    /// </summary>
    [JsonPropertyName("friend_count")] public int FriendCount { get; set; }
}

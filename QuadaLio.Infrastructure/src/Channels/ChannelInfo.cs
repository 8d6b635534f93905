namespace QuadaLio.Infrastructure.Channels;

/// <summary>Server-resolved channel settings.</summary>
public sealed record ChannelInfo
{
    public string Id { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string Number { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Avatar { get; init; } = "";
    /// <summary>
    /// Comments count as enabled unless the server reports otherwise.
    /// </summary>
    public bool CommentsEnabled { get; init; } = true;
    public string Greeting { get; init; } = "";
    public bool GreetingPublic { get; init; }
    /// <summary>
    /// The sequence, count and version fields are strings defaulting to "0", so a value the server
    /// leaves out reads as zero, not empty.
    /// </summary>
    public string ParentChannelId { get; init; } = "0";
    public string ParentPostSeq { get; init; } = "0";
    public string VisibleCount { get; init; } = "0";
    public bool IsPublic { get; init; }
    public int Status { get; init; }
    public string Version { get; init; } = "0";
    public string PostSeq { get; init; } = "0";
    public string EventSeq { get; init; } = "0";
    public string LatestPostSeq { get; init; } = "0";
}

/// <summary>The client's membership in a channel.</summary>
public sealed record ChannelSubscription
{
    public string ChannelId { get; init; } = "";
    public string UserId { get; init; } = "";
    /// <summary>1 when subscribed.</summary>
    public int Status { get; init; }
    /// <summary>
    /// Can treats role 3 as owner, with every power whatever Permissions holds, and role 2 as
    /// member, checked against Permissions; any other role gets no powers. A member needs every
    /// requested bit: with Permissions 5, asking 4 passes but asking 6 fails. Asking 0 passes for
    /// any active member.
    /// </summary>
    public int Role { get; init; }
    /// <summary>Powers for members (role 2); <see cref="Can"/> computes the final verdict.</summary>
    public int Permissions { get; init; }
    public string Version { get; init; } = "0";
    public string ReadPostSeq { get; init; } = "0";
    public bool Muted { get; init; }
    public bool Pinned { get; init; }
    public string Greeting { get; init; } = "";
    public string JoinedAt { get; init; } = "";

    /// <summary>
    /// Verdict on a power: only an active subscriber holds any powers,
    /// owners all, members per their mask.
    /// </summary>
    public bool Can(int permission) =>
        Status == 1
        && (Role == 3
            || (Role == 2 && (Permissions & permission) == permission));
}

namespace QuadaLio.Infrastructure.Events;

/// <summary>
/// A friend application seen by the client: who sent it and the name to show.
/// </summary>
public sealed class FriendRequestEvent
{
    public string ApplicationId { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// In-process bus for contact events. Handlers are grouped by owner so a view can drop all of its
/// handlers at once; a failing handler does not stop the others.
/// </summary>
public static class ContactEventBus
{
    private static readonly object Gate = new();
    private static readonly List<(object Owner, Type EventType, Delegate Handler)> Handlers = [];

    public static void Subscribe<TEvent>(Action<TEvent> handler, object owner)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(owner);
        lock (Gate)
        {
            Handlers.Add((owner, typeof(TEvent), handler));
        }
    }

    public static void Unsubscribe(object owner)
    {
        lock (Gate)
        {
            Handlers.RemoveAll(entry => ReferenceEquals(entry.Owner, owner));
        }
    }

    public static void Publish<TEvent>(TEvent contactEvent)
    {
        Action<TEvent>[] targets;
        lock (Gate)
        {
            targets = Handlers
                .Where(entry => entry.EventType == typeof(TEvent))
                .Select(entry => (Action<TEvent>)entry.Handler)
                .ToArray();
        }

        foreach (var target in targets)
        {
            try
            {
                target(contactEvent);
            }
            catch (Exception exception)
            {
                QuadaLio.Shared.AppDebugLog.Exception("contact-event-bus", exception);
            }
        }
    }
}

// Stand-in backend for the QuadaLio client: channels (subscriptions, posts, events, read state).
namespace QuadaLio.Server;

public static class ChannelEndpoints
{
    public static void Map(Api api)
    {
    }
}

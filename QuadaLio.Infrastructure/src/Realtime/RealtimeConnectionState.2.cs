/*
 * The states a realtime connection can be in. Connecting is declared first, so it is the enum's
 * default value.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Conversations;
using QuadaLio.Infrastructure.Diagnostics;

namespace QuadaLio.Infrastructure.Realtime;

public enum RealtimeConnectionState
{
    Connecting,
    Online,
    Reconnecting,
    Offline,
}

/*
 * Integer codes for private call types: 1 is voice and 2 is video.
 */
using System.Text.Json;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Calls;

public static class PrivateCallTypes
{
    public const int Voice = 1;
    public const int Video = 2;
}

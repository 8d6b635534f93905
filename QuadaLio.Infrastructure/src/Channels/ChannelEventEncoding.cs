using System.IO.Compression;
using System.Text.Json;

namespace QuadaLio.Infrastructure.Channels;

/// <summary>
/// A publish whose request may have reached the server without an answer coming back; the pending
/// post is kept so it can be retried.
/// </summary>
public sealed class ChannelPublishOutcomeUnknownException(Exception innerException)
    : Exception("发布结果未知，请稍后重试", innerException);

/// <summary>
/// The payload of a realtime channel frame: "data" holds the JSON itself, unless "encoding" is
/// "gzip", in which case "data" is base64 of the gzipped UTF-8 JSON.
/// </summary>
public static class ChannelEventEncoding
{
    private const int MaxDecodedBytes = 16 * 1024 * 1024;

    public static JsonElement Data(JsonElement frame)
    {
        var data = frame.GetProperty("data");
        var encoding = frame.TryGetProperty("encoding", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
        switch (encoding)
        {
            case null or "" or "json":
                return data.Clone();
            case "gzip":
                var compressed = Convert.FromBase64String(data.GetString() ?? throw new InvalidDataException("频道实时数据为空"));
                using (var input = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // A frame may not inflate past the bound, so a small frame cannot exhaust memory.
                        if (output.Length + read > MaxDecodedBytes) throw new InvalidDataException("频道实时数据过大");
                        output.Write(buffer, 0, read);
                    }

                    using var document = JsonDocument.Parse(output.ToArray());
                    return document.RootElement.Clone();
                }
            default:
                throw new InvalidDataException("频道实时数据编码未知");
        }
    }
}

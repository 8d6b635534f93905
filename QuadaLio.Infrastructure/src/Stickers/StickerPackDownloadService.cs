/*
 * Lists store packs and fetches single stickers with bearer-authenticated GET requests, unwrapping
 * the response envelope in SendAsync. DownloadPackAsync streams a pack zip to the local
 * partial-archive path, then InstallArchive unpacks it into a sibling ".installing" folder, finds
 * pack.json, replaces the pack folder and marks the pack installed. Network failures and client
 * timeouts become ApiRequestException with user-facing text, while cancellation asked for through
 * the caller's token propagates unchanged.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.Infrastructure.Stickers;

/// <summary>
/// One store sticker as the server describes it: its pack, its file name inside the pack and
/// where the image can be fetched.
/// </summary>
public sealed class StickerCatalogItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("pack_id")] public string? PackId { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
}

/// <summary>
/// Lists the store's sticker packs and installs a pack from its zip (pack.json plus the images)
/// into the local sticker folder.
/// </summary>
public sealed class StickerPackDownloadService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();
    /// <summary>
    /// Zip downloads use their own client with a five-minute timeout, separate from the catalog
    /// client.
    /// </summary>
    private readonly HttpClient _downloadClient = SecureHttpClientFactory.Create(TimeSpan.FromMinutes(5));

    public async Task<IReadOnlyList<StickerPackCatalogItem>> GetPacksAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, "/stickers/packs");
        var data = await SendAsync<StickerPackCatalogData>(request, "获取表情包", cancellationToken);
        // A null envelope payload or a null list both give an empty list.
        return data?.List ?? [];
    }

    public async Task<StickerCatalogItem> GetStickerAsync(LoginSession session, string stickerId, CancellationToken cancellationToken)
    {
        // A blank or whitespace id is refused here, before any request is sent.
        var id = (stickerId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            throw new ApiRequestException("表情无效");
        }

        // Escaping keeps an id containing '/' or spaces inside a single path segment.
        using var request = CreateRequest(session, "/stickers/items/" + Uri.EscapeDataString(id));
        return await SendAsync<StickerCatalogItem>(request, "获取表情", cancellationToken)
            ?? throw new ApiRequestException("获取表情失败，服务器未返回表情");
    }

    /// <summary>
    /// Installed means the local pack is complete and, when a version is asked for, that the
    /// installed pack.json carries the same version.
    /// </summary>
    public bool IsPackInstalled(string? packId, string? version)
    {
        var id = (packId ?? string.Empty).Trim();
        if (id.Length == 0 || !StickerPackLocalStore.IsPackInstalled(id))
        {
            return false;
        }

        // With no version asked, any complete install counts. Otherwise the match is ordinal
        // against the trimmed version, so "2" and "2.0" do not match.
        return string.IsNullOrWhiteSpace(version)
            || string.Equals(StickerPackLocalStore.GetInstalledPackVersion(id), version.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Streams the zip to a partial file (progress 0..0.9), unpacks it beside the pack folder
    /// (0.9..1) and swaps it in, so a failed install leaves the previous pack untouched.
    /// </summary>
    public async Task DownloadPackAsync(
        LoginSession session,
        string? packId,
        string? version,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var id = (packId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            throw new ApiRequestException("表情包无效");
        }

        var archivePath = StickerPackLocalStore.GetPackPartialArchivePath(id);
        // The version query is added only when one is given.
        var query = string.IsNullOrWhiteSpace(version) ? string.Empty : "?version=" + Uri.EscapeDataString(version.Trim());
        using (var request = CreateRequest(session, $"/stickers/packs/{Uri.EscapeDataString(id)}/download{query}"))
        {
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the loop below streams
                // the body instead of waiting for it to be buffered.
                using var response = await _downloadClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    throw new ApiRequestException($"下载表情包失败，服务器返回 HTTP {(int)response.StatusCode}", response.StatusCode);
                }

                // Without a Content-Length, total is 0 and no progress is reported until the 0.9
                // after the loop.
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                // File.Create truncates a partial file left by an earlier attempt.
                await using var target = File.Create(archivePath);
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    copied += read;
                    if (total > 0)
                    {
                        // For example, 5 MB copied of 10 MB reports 0.9 * 5 / 10 = 0.45.
                        progress?.Report(0.9 * copied / total);
                    }
                }
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new ApiRequestException("下载表情包超时，请稍后重试");
            }
            catch (HttpRequestException exception)
            {
                throw new ApiRequestException($"网络连接失败：{exception.Message}");
            }
        }

        progress?.Report(0.9);
        // Unpacking runs on the thread pool. The token can stop it from starting, but not once it
        // has started.
        await Task.Run(() => InstallArchive(id, archivePath), cancellationToken);
        progress?.Report(1);
    }

    /// <summary>
    /// Entries that would land outside the unpack folder are refused. pack.json may sit at the zip
    /// root or inside a single top folder.
    /// </summary>
    internal static void InstallArchive(string packId, string archivePath)
    {
        var packDirectory = StickerPackLocalStore.GetPackDirectory(packId);
        // A staging folder left by an interrupted install is deleted before a fresh one is made.
        var staging = packDirectory + ".installing";
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        Directory.CreateDirectory(staging);
        try
        {
            // The trailing separator matters: without it, an entry resolving to "pack.installing2"
            // would still pass the prefix check against "pack.installing".
            var stagingRoot = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(archivePath))
            {
                foreach (var entry in archive.Entries)
                {
                    var destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    // An entry such as "../x.png" resolves outside staging and aborts the whole
                    // install; finally then clears staging and the zip.
                    if (!destination.StartsWith(stagingRoot, StringComparison.Ordinal))
                    {
                        throw new ApiRequestException("表情包文件无效");
                    }

                    // An empty Name marks a directory entry, so only the folder is created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    // Parent folders are created because a zip may list files without separate
                    // directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, overwrite: true);
                }
            }

            var contentRoot = staging;
            if (!File.Exists(Path.Combine(staging, "pack.json")))
            {
                var folders = Directory.GetDirectories(staging);
                // A root without pack.json is accepted only when it holds exactly one folder and
                // that folder has pack.json; two or more folders are refused.
                if (folders.Length == 1 && File.Exists(Path.Combine(folders[0], "pack.json")))
                {
                    contentRoot = folders[0];
                }
                else
                {
                    throw new ApiRequestException("表情包缺少清单文件");
                }
            }

            // The old pack is removed only after extraction and the manifest check succeed, so a
            // bad zip leaves it in place.
            if (Directory.Exists(packDirectory))
            {
                Directory.Delete(packDirectory, recursive: true);
            }

            Directory.Move(contentRoot, packDirectory);
            // The pack is marked installed only after the move, which is what
            // StickerPackLocalStore.IsPackInstalled later checks.
            StickerPackLocalStore.MarkPackInstalled(packId);
        }
        catch (InvalidDataException exception)
        {
            // A corrupt zip raises InvalidDataException from the zip reader, and it is rewritten
            // as a damaged-pack error.
            throw new ApiRequestException("表情包文件已损坏：" + exception.Message);
        }
        finally
        {
            // This runs on success too: after a sub-folder was moved, the staging shell remains
            // here and is deleted. The downloaded zip is removed either way.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }

            File.Delete(archivePath);
        }
    }

    /// <summary>
    /// Only the catalog calls use this helper; pack downloads bypass it so they can stream to disk.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // Only the envelope's Data is returned to the caller.
            var envelope = await ApiResponseReader.ReadAsync<T>(response, JsonOptions, operationName, cancellationToken);
            return envelope.Data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    /// <summary>
    /// The path is appended to ApiBaseUrl as a string, so relative paths start with '/'.
    /// </summary>
    private static HttpRequestMessage CreateRequest(LoginSession session, string relativePath)
        => new(HttpMethod.Get, session.ApiBaseUrl + relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };
}

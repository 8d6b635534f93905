/*
 * Keeps sticker images under an app-data "stickers" folder and turns a sticker id, pack id, file
 * name or remote URL into a usable local file path. ResolveStickerPath tries the named pack first,
 * then a pack parsed from a "pack_stem" id, then a hashed message-cache folder. Each hit is stored
 * in a process-wide path map and rechecked on every read. CacheRemoteStickerAsync runs the same
 * lookup and, on a miss, downloads once per key, writes through a temp file and records the path.
 * The pack.json manifests and a lazily built per-pack file index back the slower lookup steps, and
 * writing into a pack drops that index.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Media;

/// <summary>
/// 管理 QQ 表情贴图包的本机缓存。贴图包一旦安装完成，播放动图时可以直接读取
/// 本机文件，避免每次在聊天界面重新下载同一批 GIF/PNG/WebP。
/// </summary>
public static class StickerPackLocalStore
{
    /// <summary>
    /// Only the existence of this file matters: HasPackInstallMarker accepts either this file or
    /// pack.json, and the timestamp written into it is never read here.
    /// </summary>
    private const string InstalledMarkerFileName = ".installed";
    /// <summary>
    /// The leading dot makes ListInstalledPackManifests skip this folder. Files inside it are named
    /// by the SHA-256 hex of an "id:" or "url:" identity rather than by a pack file name.
    /// </summary>
    private const string MessageCacheFolderName = ".message-cache";
    /// <summary>
    /// Order matters: both probing loops walk this array in sequence, so a ".gif" file beats a
    /// ".png" file with the same stem.
    /// </summary>
    private static readonly string[] SupportedExtensions = [".gif", ".png", ".webp", ".jpg", ".jpeg"];
    /// <summary>
    /// Holds in-flight downloads keyed by BuildPendingDownloadKey, so callers asking for the same
    /// sticker at once share one task. CacheRemoteStickerCoreAsync removes its entry in finally, so
    /// a later call after a failure starts a new download.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<string>> PendingSingleStickerDownloads =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a cache key ("pack_stem" or "message:&lt;hash&gt;") to a file path. Keys are
    /// case-insensitive, so "Cat_01" and "cat_01" share one entry. Every read rechecks the file
    /// with IsUsableStickerFile and drops stale entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ResolvedStickerPaths =
        new(StringComparer.OrdinalIgnoreCase);
    // 历史消息会频繁引用同一个贴图包。缓存到包级索引可以避免每显示/播放一张
    // 贴图都遍历并读取整个包目录。
    private static readonly ConcurrentDictionary<string, Lazy<Dictionary<string, string>>> PackFileIndexes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every path this class produces, including downloads, staging and the message cache, lives
    /// below this root.
    /// </summary>
    private static readonly string StickerRoot = Path.Combine(AppRuntimePaths.AppDataDirectory, "stickers");
    /// <summary>
    /// Web defaults make property matching case-insensitive; the payload classes still pin the
    /// exact JSON names.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// 返回某个贴图包在本机内为该包准备的专属目录。
    /// </summary>
    public static string GetPackDirectory(string packId)
        => Path.Combine(StickerRoot, SanitizeSegment(packId));

    /// <summary>
    /// 返回整包下载时暂存 zip 的路径。zip 会下载到本机临时文件而不是读入
    /// 一大块堆内存，这样大型贴图包也不会给进程内存造成尖峰。
    /// </summary>
    public static string GetPackPartialArchivePath(string packId)
    {
        // The folder name starts with a dot, so manifest listing skips it even though it sits
        // beside the pack folders.
        var downloads = Path.Combine(StickerRoot, ".downloads");
        Directory.CreateDirectory(downloads);
        // The pack id is sanitized first, so "my pack/1" becomes "mypack1.zip.part" and cannot
        // escape the downloads folder.
        return Path.Combine(downloads, SanitizeSegment(packId) + ".zip.part");
    }

    /// <summary>
    /// 判断贴图包是否已经有可用安装结果。这里把标记文件和目录内实际图片一起
    /// 检查，避免上次安装中断后把一个只有残缺目录的状态误判成已安装。
    /// </summary>
    public static bool IsPackInstalled(string packId)
    {
        // Three checks must all pass: the directory exists, a marker or pack.json is present, and
        // at least one file with a supported image extension exists anywhere beneath it. File
        // contents are not opened here.
        var directory = GetPackDirectory(packId);
        return Directory.Exists(directory)
            && HasPackInstallMarker(directory)
            && Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories).Any(IsSupportedImage);
    }

    /// <summary>
    /// 安装临时目录替换成正式目录后写入标记。缓存标记与包目录放在同一处，
    /// 所以清理缓存时不会出现"文件还在但状态判断为未安装"之类的分裂状态。
    /// </summary>
    public static void MarkPackInstalled(string packId)
    {
        var directory = GetPackDirectory(packId);
        // Creates the directory so the marker can be written even when the caller has not created
        // the folder yet.
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, InstalledMarkerFileName),
            DateTimeOffset.UtcNow.ToString("O"));
        // Newly installed files would be missing from a previously built file index, so the index
        // is dropped and rebuilt on the next lookup.
        InvalidatePackIndex(packId);
    }

    /// <summary>
    /// 返回已安装贴图包 pack.json 中的版本号。没有可读清单时返回空字符串，这样只要本机版本
    /// 与版本接口返回的值不同，界面就能提示更新。
    /// </summary>
    public static string GetInstalledPackVersion(string packId)
        => ReadPackManifest(packId)?.Version ?? string.Empty;

    /// <summary>
    /// 枚举已经安装到图片目录的 pack.json 贴图包清单。客户端只读取本机文件。
    /// </summary>
    public static IReadOnlyList<StickerPackManifest> ListInstalledPackManifests()
    {
        // A missing root means nothing is installed yet, so the method returns an empty list
        // without throwing.
        if (!Directory.Exists(StickerRoot))
            return Array.Empty<StickerPackManifest>();

        var packs = new List<StickerPackManifest>();
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(StickerRoot, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(directory);
                // Skips dot-prefixed folders such as ".downloads" and ".message-cache", as well as
                // backup and staging folders that contain ".bak." or ".staging.".
                if (name.StartsWith(".", StringComparison.Ordinal)
                    || name.Contains(".bak.", StringComparison.OrdinalIgnoreCase)
                    || name.Contains(".staging.", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The folder name serves as the pack id here. ReadPackManifest sanitizes it again
                // before building the path.
                var manifest = ReadPackManifest(name);
                // Only manifests that resolved at least one existing, supported image are listed;
                // a manifest whose files are all missing is left out.
                if (manifest is { Stickers.Count: > 0 })
                    packs.Add(manifest);
            }
        }
        catch
        {
            // 目录枚举失败时返回已经读取到的部分结果。
            return packs;
        }

        // Sorting by display name happens only on this success path. The catch branch returns
        // whatever was collected, in enumeration order.
        return packs.OrderBy(item => item.Name, StringComparer.CurrentCulture).ToArray();
    }

    /// <summary>
    /// 读取贴图包安装目录中的 pack.json。所有清单路径都必须保持在对应包目录内，
    /// 防止损坏或恶意 zip 用 ../ 让客户端加载包目录以外的图片。
    /// </summary>
    public static StickerPackManifest? ReadPackManifest(string packId)
    {
        var directory = GetPackDirectory(packId);
        var manifestPath = Path.Combine(directory, "pack.json");
        // A pack without pack.json has no manifest, even when it still holds image files.
        if (!File.Exists(manifestPath))
            return null;

        try
        {
            var payload = JsonSerializer.Deserialize<StickerPackManifestPayload>(
                File.ReadAllText(manifestPath), ManifestJsonOptions);
            if (payload is null)
                return null;

            // A non-blank id inside pack.json overrides the folder name passed in.
            var fullPackId = string.IsNullOrWhiteSpace(payload.Id) ? packId.Trim() : payload.Id.Trim();
            // The trailing separator keeps the prefix check exact: with root "/s/cat/", the path
            // "/s/cat2/a.png" does not match even though it begins with "/s/cat".
            var packRoot = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var items = new List<StickerPackManifestItem>();
            // Entries are ordered by Sort, and ties are broken by id ignoring case. This becomes
            // the order of the manifest's Stickers list.
            foreach (var entry in payload.Stickers.OrderBy(item => item.Sort).ThenBy(item => item.Id, StringComparer.OrdinalIgnoreCase))
            {
                var stickerId = (entry.Id ?? string.Empty).Trim();
                var fileName = (entry.File ?? string.Empty).Trim();
                // Entries with a blank id or blank file are dropped instead of failing the whole
                // manifest.
                if (string.IsNullOrWhiteSpace(stickerId) || string.IsNullOrWhiteSpace(fileName))
                    continue;

                // GetFullPath collapses "..", so "../other/a.png" resolves outside packRoot and is
                // rejected by the prefix check below.
                var localPath = Path.GetFullPath(Path.Combine(directory, fileName));
                // An entry survives only if it stays inside the pack folder, the file exists and
                // its extension is supported. The file header is not checked at this point.
                if (!localPath.StartsWith(packRoot, StringComparison.Ordinal)
                    || !File.Exists(localPath)
                    || !IsSupportedImage(localPath))
                    continue;

                // The title falls back to the id. The file name is kept as written (trimmed),
                // while LocalPath holds the checked absolute path.
                items.Add(new StickerPackManifestItem(
                    stickerId,
                    string.IsNullOrWhiteSpace(entry.Title) ? stickerId : entry.Title.Trim(),
                    fileName,
                    localPath,
                    entry.Sort));
            }

            // The name falls back to the effective id, and the version becomes empty when missing,
            // which GetInstalledPackVersion passes straight through.
            return new StickerPackManifest(
                fullPackId,
                string.IsNullOrWhiteSpace(payload.Name) ? fullPackId : payload.Name.Trim(),
                (payload.Version ?? string.Empty).Trim(),
                items);
        }
        catch
        {
            // 清单属于可替换资源，不能因为某个 zip 写了格式错误的 JSON 导致
            // 整个预览菜单或消息中心启动时崩溃。
            return null;
        }
    }

    /// <summary>
    /// 返回已经安装到本机的贴图文件，用于贴图已播放过的消息再次打开时复用文件，
    /// 避免只因界面重绘就重复发起网络请求。
    /// </summary>
    public static string ResolveStickerPath(string stickerId)
        => ResolveStickerPath(stickerId, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// 返回贴图文件路径。普通消息只带有"贴图 ID"时也要返回本机缓存，
    /// 因为只带 ID 的贴图不代表一定没有安装到本机。
    /// </summary>
    public static string ResolveStickerPath(string stickerId, string packId, string fileName, string remoteUrl = "")
    {
        var normalizedStickerId = (stickerId ?? string.Empty).Trim();
        var normalizedPackId = SanitizeSegment(packId);
        // SanitizeFileName removes any directory part, so a file name can only point inside the
        // chosen folder.
        var normalizedFile = SanitizeFileName(fileName);

        // An explicit pack id wins. Lookup in a pack parsed from the id happens only if this step
        // finds nothing.
        if (!string.IsNullOrWhiteSpace(normalizedPackId))
        {
            var path = ResolvePackStickerPath(normalizedPackId, normalizedStickerId, normalizedFile);
            if (!string.IsNullOrWhiteSpace(path))
                return path;
        }

        // Ids such as "cat_01" split into pack "cat" and stem "01". The stem stands in for the
        // file name when none was given, and the message cache is the last resort.
        if (TryParseStickerId(normalizedStickerId, out var packPrefix, out var fileStem))
        {
            var path = ResolvePackStickerPath(packPrefix, normalizedStickerId, string.IsNullOrWhiteSpace(normalizedFile) ? fileStem : normalizedFile);
            if (!string.IsNullOrWhiteSpace(path))
                return path;
        }

        // 不属于任何贴图包的普通表情也保留本机缓存。它和包内贴图
        // 使用分开的子目录，既能优先复用包内资源，又不会让普通表情进入预览集合。
        return ResolveMessageCachePath(normalizedStickerId, remoteUrl);
    }

    /// <summary>
    /// 消息内的单张贴图已经被远端页面引用时，先尝试在本机贴图文件夹中查找。
    /// 找不到时再通过统一图片缓存读取，并马上保存到已知贴图包目录；这样整包
    /// 页面后续到达时也能复用文件，避免重复下载或生成同类缓存副本。
    /// </summary>
    public static Task<string> CacheRemoteStickerAsync(
        string stickerId,
        string remoteUrl,
        HttpClient httpClient,
        CancellationToken cancellationToken = default)
        => CacheRemoteStickerAsync(stickerId, string.Empty, string.Empty, remoteUrl, httpClient, cancellationToken);

    public static Task<string> CacheRemoteStickerAsync(
        string stickerId,
        string packId,
        string fileName,
        string remoteUrl,
        HttpClient httpClient,
        CancellationToken cancellationToken = default)
    {
        // Because && binds tighter than ||, this returns empty when the URL is blank, or when both
        // the sticker id and the pack id are blank.
        if (string.IsNullOrWhiteSpace(remoteUrl)
            || string.IsNullOrWhiteSpace(stickerId) && string.IsNullOrWhiteSpace(packId))
        {
            return Task.FromResult(string.Empty);
        }

        // An already cached file returns at once, without creating a task or touching the pending
        // map.
        var localPath = ResolveStickerPath(stickerId, packId, fileName, remoteUrl);
        if (!string.IsNullOrWhiteSpace(localPath))
            return Task.FromResult(localPath);

        // Callers with the same id, pack, file and URL get the same pending task until it
        // completes.
        var key = BuildPendingDownloadKey(stickerId, packId, fileName, remoteUrl);
        return PendingSingleStickerDownloads.GetOrAdd(
            key,
            _ => CacheRemoteStickerCoreAsync(stickerId, packId, fileName, remoteUrl, httpClient, key, cancellationToken));
    }

    private static async Task<string> CacheRemoteStickerCoreAsync(
        string stickerId,
        string packId,
        string fileName,
        string remoteUrl,
        HttpClient httpClient,
        string pendingKey,
        CancellationToken cancellationToken)
    {
        try
        {
            // The lookup is repeated because another download may have written the file between
            // the caller's check and this task starting.
            var localPath = ResolveStickerPath(stickerId, packId, fileName, remoteUrl);
            if (!string.IsNullOrWhiteSpace(localPath))
                return localPath;

            // Bytes come from MediaDiskCache keyed by the remote URL. The extension is then taken
            // from the content, not from the URL.
            var bytes = await MediaDiskCache.GetBytesAsync(remoteUrl, httpClient, cancellationToken);
            var extension = DetectExtension(bytes ?? Array.Empty<byte>());
            // A null, empty or unrecognized payload causes this URL's MediaDiskCache entry to be
            // invalidated, and an empty path is returned.
            if (bytes is not { Length: > 0 } || string.IsNullOrWhiteSpace(extension))
            {
                MediaDiskCache.Invalidate(remoteUrl);
                return string.Empty;
            }

            var normalizedPackId = SanitizeSegment(packId);
            var normalizedFileName = SanitizeFileName(fileName);
            // With no explicit pack, an id such as "cat_01" with GIF bytes yields pack "cat" and
            // file "01.gif". An explicit file name is kept.
            if (string.IsNullOrWhiteSpace(normalizedPackId)
                && TryParseStickerId(stickerId, out var packPrefix, out var fileStem))
            {
                normalizedPackId = packPrefix;
                if (string.IsNullOrWhiteSpace(normalizedFileName))
                    normalizedFileName = fileStem + extension;
            }

            string cacheDirectory;
            string cacheFileName;
            string resolvedCacheKey;
            if (!string.IsNullOrWhiteSpace(normalizedPackId))
            {
                cacheDirectory = GetPackDirectory(normalizedPackId);
                // Only the stem is taken from the file name; the extension always comes from the
                // detected bytes, so "01.png" holding GIF data is saved as "01.gif".
                var sanitizedFile = SanitizeSegment(Path.GetFileNameWithoutExtension(normalizedFileName));
                if (string.IsNullOrWhiteSpace(sanitizedFile))
                    sanitizedFile = SanitizeSegment(stickerId);
                if (string.IsNullOrWhiteSpace(sanitizedFile))
                    return string.Empty;

                cacheFileName = sanitizedFile + extension;
                // This key uses the same "pack_stem" form that ResolvePackStickerPath builds, so
                // the next lookup hits the path map directly.
                resolvedCacheKey = BuildStickerCacheKey(normalizedPackId, sanitizedFile);
            }
            else
            {
                cacheDirectory = GetMessageCacheDirectory();
                // Stickers without a pack go to the message cache under a hashed identity; an id
                // takes precedence over the URL.
                var identity = BuildMessageCacheIdentity(stickerId, remoteUrl);
                if (string.IsNullOrWhiteSpace(identity))
                    return string.Empty;

                cacheFileName = HashIdentity(identity) + extension;
                // This key matches the one ResolveMessageCachePath builds, so the stored path is
                // found without probing extensions.
                resolvedCacheKey = BuildMessageCacheKey(identity);
            }

            Directory.CreateDirectory(cacheDirectory);
            var finalPath = Path.Combine(cacheDirectory, cacheFileName);
            // The temp name starts with a dot and ends in ".tmp". IsSupportedImage rejects that
            // extension, so the file index never picks up a half-written file.
            var tempPath = Path.Combine(
                cacheDirectory,
                $".{Path.GetFileNameWithoutExtension(cacheFileName)}.{Guid.NewGuid():N}.tmp");
            // The file is written completely before it takes the final name, so readers never open
            // a partly written file under that name.
            await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken);
            if (File.Exists(finalPath))
                File.Delete(finalPath);
            // File.Move without overwrite fails if the target exists, hence the delete just before
            // it.
            File.Move(tempPath, finalPath);

            if (!string.IsNullOrWhiteSpace(normalizedPackId))
                InvalidatePackIndex(normalizedPackId);
            ResolvedStickerPaths[resolvedCacheKey] = finalPath;
            return finalPath;
        }
        catch
        {
            // Any failure, including cancellation, becomes an empty path instead of an exception.
            return string.Empty;
        }
        finally
        {
            // The pending entry is removed on success and failure alike; without this, a failed
            // download would be returned to every later caller.
            PendingSingleStickerDownloads.TryRemove(pendingKey, out _);
        }
    }

    /// <summary>
    /// 按旧客户端资源 ID 的"贴图包名_文件名"格式拆成两部分。返回 false 代表这个
    /// ID 不是已知的贴图包格式，调用方不应去猜贴图包。
    /// </summary>
    public static bool TryParseStickerId(string stickerId, out string packId, out string fileStem)
    {
        packId = string.Empty;
        fileStem = string.Empty;
        var id = (stickerId ?? string.Empty).Trim();
        // The split is at the last underscore, so "my_pack_07" gives pack "my_pack" and stem "07".
        var split = id.LastIndexOf('_');
        // An underscore that is first or last fails: "_07" and "cat_" both return false.
        if (split <= 0 || split >= id.Length - 1)
            return false;

        packId = SanitizeSegment(id[..split]);
        fileStem = SanitizeSegment(id[(split + 1)..]);
        // Both parts are sanitized, so a part made only of stripped characters also makes the
        // parse fail.
        return !string.IsNullOrWhiteSpace(packId) && !string.IsNullOrWhiteSpace(fileStem);
    }

    private static Dictionary<string, string> GetPackFileIndex(string packId, string directory)
    {
        // The Lazy in ExecutionAndPublication mode lets concurrent first lookups of a pack share
        // one directory scan. The directory is captured from the first caller.
        var lazyIndex = PackFileIndexes.GetOrAdd(
            packId,
            key => new Lazy<Dictionary<string, string>>(
                () => BuildPackFileIndex(key, directory),
                LazyThreadSafetyMode.ExecutionAndPublication));

        return lazyIndex.Value;
    }

    private static Dictionary<string, string> BuildPackFileIndex(string packId, string directory)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The scan covers subfolders too. Files with unsupported extensions, such as ".tmp"
            // and ".json", are skipped.
            foreach (var file in Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories))
            {
                if (!IsSupportedImage(file))
                    continue;

                var fileName = Path.GetFileNameWithoutExtension(file);
                // Each file is indexed by its stem and, when the stem starts with "pack_", also by
                // the remainder. In pack "cat", "cat_01.gif" is found under both "cat_01" and
                // "01".
                TryAddIndex(index, fileName, file);
                var packPrefix = packId + "_";
                if (fileName.StartsWith(packPrefix, StringComparison.OrdinalIgnoreCase))
                    TryAddIndex(index, fileName[packPrefix.Length..], file);
            }
        }
        catch
        {
            // 目录枚举失败时返回已经读取到的部分结果，避免把一次临时读取错误变成崩溃。
        }

        return index;
    }

    private static void TryAddIndex(Dictionary<string, string> index, string key, string path)
    {
        // The first path stored under a key wins, so among duplicate stems in different
        // subfolders, enumeration order decides which one is used.
        if (!string.IsNullOrWhiteSpace(key) && !index.ContainsKey(key))
            index[key] = path;
    }

    private static void InvalidatePackIndex(string packId)
    {
        // The id is sanitized so the key matches the sanitized ids that GetPackFileIndex is called
        // with.
        PackFileIndexes.TryRemove(SanitizeSegment(packId), out _);
    }

    private static string BuildStickerCacheKey(string packId, string fileStem)
        => packId + "_" + fileStem;

    private static string BuildMessageCacheKey(string identity)
        => "message:" + HashIdentity(identity);

    /// <summary>
    /// Example: id "cat_01", pack "", file "", URL "u" gives the key "cat_01|||u". Any difference
    /// in these four parts produces a separate download.
    /// </summary>
    private static string BuildPendingDownloadKey(string stickerId, string packId, string fileName, string remoteUrl)
        => string.Join('|',
            (stickerId ?? string.Empty).Trim(),
            SanitizeSegment(packId),
            SanitizeFileName(fileName),
            (remoteUrl ?? string.Empty).Trim());

    private static string ResolveMessageCachePath(string stickerId, string remoteUrl)
    {
        var identity = BuildMessageCacheIdentity(stickerId, remoteUrl);
        if (string.IsNullOrWhiteSpace(identity))
            return string.Empty;

        var cacheKey = BuildMessageCacheKey(identity);
        // A remembered path is used only if the file still exists and has a valid image header;
        // otherwise the entry is removed and probing runs again.
        if (ResolvedStickerPaths.TryGetValue(cacheKey, out var cachedPath))
        {
            if (IsUsableStickerFile(cachedPath))
                return cachedPath;
            ResolvedStickerPaths.TryRemove(cacheKey, out _);
        }

        var directory = GetMessageCacheDirectory();
        if (!Directory.Exists(directory))
            return string.Empty;

        // This probes "<hash>.gif", then ".png", ".webp", ".jpg" and ".jpeg", the same names the
        // download path writes.
        var hashName = HashIdentity(identity);
        foreach (var extension in SupportedExtensions)
        {
            var candidate = Path.Combine(directory, hashName + extension);
            if (!IsUsableStickerFile(candidate))
                continue;
            ResolvedStickerPaths[cacheKey] = candidate;
            return candidate;
        }

        return string.Empty;
    }

    private static string GetMessageCacheDirectory()
        => Path.Combine(StickerRoot, MessageCacheFolderName);

    private static string BuildMessageCacheIdentity(string stickerId, string remoteUrl)
    {
        var id = (stickerId ?? string.Empty).Trim();
        // The id takes precedence, so the same id arriving with different URLs shares one file.
        // Only id-less stickers are keyed by "url:" plus the trimmed URL.
        if (string.IsNullOrWhiteSpace(id))
            return string.IsNullOrWhiteSpace(remoteUrl) ? string.Empty : "url:" + remoteUrl.Trim();
        return "id:" + id;
    }

    private static string HashIdentity(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private static string ResolvePackStickerPath(string packId, string stickerId, string fileName)
    {
        var normalizedPackId = SanitizeSegment(packId);
        if (string.IsNullOrWhiteSpace(normalizedPackId))
            return string.Empty;

        var fileStem = SanitizeSegment(Path.GetFileNameWithoutExtension(fileName));
        // An id-derived stem is used only when no file name was given and the id's prefix names
        // this same pack, so "dog_01" is never looked up inside pack "cat".
        if (string.IsNullOrWhiteSpace(fileStem)
            && TryParseStickerId(stickerId, out var parsedPackId, out var parsedFileStem)
            && string.Equals(parsedPackId, normalizedPackId, StringComparison.OrdinalIgnoreCase))
        {
            fileStem = parsedFileStem;
        }

        // The key prefers the file stem and falls back to the whole sanitized id, the same key
        // CacheRemoteStickerCoreAsync stores.
        var cacheKey = BuildStickerCacheKey(
            normalizedPackId,
            FirstNonEmpty(fileStem, SanitizeSegment(stickerId)));
        if (ResolvedStickerPaths.TryGetValue(cacheKey, out var cachedPath))
        {
            if (IsUsableStickerFile(cachedPath))
                return cachedPath;
            ResolvedStickerPaths.TryRemove(cacheKey, out _);
        }

        var directory = GetPackDirectory(normalizedPackId);
        if (!Directory.Exists(directory))
            return string.Empty;

        if (!string.IsNullOrWhiteSpace(fileName))
        {
            // An exact file name with its extension is tried before any guessing.
            var sameFile = Path.Combine(directory, SanitizeFileName(fileName));
            if (IsUsableStickerFile(sameFile))
            {
                ResolvedStickerPaths[cacheKey] = sameFile;
                return sameFile;
            }
        }

        // Candidates are the file stem, the whole id and the id's stem for this pack; the set
        // drops duplicates ignoring case. For pack "cat" with id "cat_01" the set is "01" and
        // "cat_01".
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddCandidate(candidates, fileStem);
        AddCandidate(candidates, SanitizeSegment(stickerId));
        if (TryParseStickerId(stickerId, out var idPackId, out var idStem)
            && string.Equals(idPackId, normalizedPackId, StringComparison.OrdinalIgnoreCase))
        {
            AddCandidate(candidates, idStem);
        }

        // Extensions form the outer loop, so a GIF for any candidate is preferred over a PNG for
        // the first candidate.
        foreach (var extension in SupportedExtensions)
        {
            foreach (var candidate in candidates)
            {
                var direct = Path.Combine(directory, candidate + extension);
                if (IsUsableStickerFile(direct))
                {
                    ResolvedStickerPaths[cacheKey] = direct;
                    return direct;
                }

                // 包内文件可能仍带有"贴图包名_"前缀，这里同时尝试带前缀的旧路径。
                var prefixed = Path.Combine(directory, normalizedPackId + "_" + candidate + extension);
                if (IsUsableStickerFile(prefixed))
                {
                    ResolvedStickerPaths[cacheKey] = prefixed;
                    return prefixed;
                }
            }
        }

        // The manifest is matched by id or by bare file name, ignoring folders, which finds
        // stickers stored in subfolders under names the probes above cannot guess.
        var manifestItem = ReadPackManifest(normalizedPackId)?.Stickers.FirstOrDefault(item =>
            string.Equals(item.Id, stickerId, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(fileName)
                && string.Equals(Path.GetFileName(item.FileName), Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase)));
        if (manifestItem is not null && IsUsableStickerFile(manifestItem.LocalPath))
        {
            ResolvedStickerPaths[cacheKey] = manifestItem.LocalPath;
            return manifestItem.LocalPath;
        }

        // The recursive index is the last step because building it scans the whole pack folder
        // once.
        var index = GetPackFileIndex(normalizedPackId, directory);
        foreach (var candidate in candidates)
        {
            if ((index.TryGetValue(candidate, out var indexedPath)
                    || index.TryGetValue(normalizedPackId + "_" + candidate, out indexedPath))
                && IsUsableStickerFile(indexedPath))
            {
                ResolvedStickerPaths[cacheKey] = indexedPath;
                return indexedPath;
            }

            // 文件被手动删除后允许重新扫描一次，避免包级索引停留在旧状态。
            if (index.TryGetValue(candidate, out _) || index.TryGetValue(normalizedPackId + "_" + candidate, out _))
                InvalidatePackIndex(normalizedPackId);
        }

        return string.Empty;
    }

    private static void AddCandidate(ISet<string> candidates, string value)
    {
        // Values are sanitized before insertion, and blanks are skipped so they never produce a
        // path like "<dir>/.gif".
        var candidate = SanitizeSegment(value);
        if (!string.IsNullOrWhiteSpace(candidate))
            candidates.Add(candidate);
    }

    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    // 文件路径只允许字母数字、连字符、点和下划线，阻断客户端上传内容带来的路径跳转。
    private static string SanitizeSegment(string value)
    {
        // char.IsLetterOrDigit accepts any Unicode letter, so non-Latin names survive. Trimming
        // dots turns "../evil" into "evil".
        var sanitized = new string((value ?? string.Empty)
            .Trim()
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            .ToArray()).Trim('.');
        return sanitized is "." or ".." ? string.Empty : sanitized;
    }

    // 贴图文件名可能来自用户提供的包 JSON，必须只保留文件名并先移除目录片段，
    // 再使用受限字符组合，避免 pack.json 中的相对路径写出贴图包目录之外。
    private static string SanitizeFileName(string value)
    {
        // Backslashes become slashes so Path.GetFileName strips Windows-style folders on any OS:
        // "sub\\a.GIF" becomes "a.GIF", then "a.gif".
        var normalized = Path.GetFileName((value ?? string.Empty).Trim().Replace('\\', '/'));
        var extension = Path.GetExtension(normalized);
        var stem = SanitizeSegment(Path.GetFileNameWithoutExtension(normalized));
        if (string.IsNullOrWhiteSpace(stem))
            return string.Empty;

        // 只有带上受支持的图片后缀时才保留后缀；
        // 否则只返回去除后缀后的安全主名，让解析器用资源头自动识别格式。
        return IsSupportedImageExtension(extension) ? stem + extension.ToLowerInvariant() : stem;
    }

    /// <summary>
    /// This checks the extension only, ignoring case. Header validation happens in
    /// IsUsableStickerFile.
    /// </summary>
    private static bool IsSupportedImage(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUsableStickerFile(string? path)
    {
        // A cheap name and existence check runs before the file is opened.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsSupportedImage(path))
            return false;

        // 仅凭扩展名不足以判断缓存文件可用，这里读取文件头签名，
        // 确认它确实是受支持的图片格式。
        try
        {
            // Twelve bytes cover the longest signature checked, WebP. Shorter files pass a shorter
            // span, and DetectExtension guards each length.
            Span<byte> header = stackalloc byte[12];
            // FileShare.ReadWrite lets the header be read while another handle still has the file
            // open for writing.
            using var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var read = fileStream.Read(header);
            return !string.IsNullOrWhiteSpace(DetectExtension(header[..read]));
        }
        catch
        {
            // A locked or unreadable file counts as unusable, so lookups move on to the next
            // candidate.
            return false;
        }
    }

    // 安装标记文件或 pack.json 任一存在，即视为该目录已完成安装。
    private static bool HasPackInstallMarker(string directory)
        => File.Exists(Path.Combine(directory, InstalledMarkerFileName))
            || File.Exists(Path.Combine(directory, "pack.json"));

    private static bool IsSupportedImageExtension(string extension)
        => extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);

    // 部分消息返回的贴图 URL 不带文件后缀，只能退回到实际图片头来识别。
    private static string DetectExtension(ReadOnlySpan<byte> bytes)
    {
        // GIF requires six bytes but compares only the first three.
        if (bytes.Length >= 6 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F')
            return ".gif";
        if (bytes.Length >= 8 && bytes[0] == 137 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G')
            return ".png";
        // WebP needs "RIFF" at offset 0 and "WEBP" at offset 8; bytes 4 to 7 are not checked.
        if (bytes.Length >= 12 && bytes[0] == (byte)'R' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'F'
            && bytes[8] == (byte)'W' && bytes[9] == (byte)'E' && bytes[10] == (byte)'B' && bytes[11] == (byte)'P')
            return ".webp";
        if (bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255)
            return ".jpg";
        // An empty string means the format is unrecognized. Callers treat this as an unusable file
        // or a failed download.
        return string.Empty;
    }

    /// <summary>
    /// Property defaults make missing JSON fields read as empty strings and an empty sticker list.
    /// </summary>
    private sealed class StickerPackManifestPayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("stickers")]
        public List<StickerPackManifestItemPayload> Stickers { get; set; } = [];
    }

    /// <summary>
    /// A sticker without "sort" gets 0, so it sorts before entries with positive sort values.
    /// </summary>
    private sealed class StickerPackManifestItemPayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("file")]
        public string File { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("sort")]
        public int Sort { get; set; }
    }
}

/// <summary>
/// 贴图包 pack.json 的内存模型。Id 与消息内的贴图包路径保持一致，
/// 条目的 LocalPath 是安装后的本机文件；界面显示 Name，网络兜底仍按 Id 定位贴图文件。
/// </summary>
public sealed record StickerPackManifest(
    string Id,
    string Name,
    string Version,
    IReadOnlyList<StickerPackManifestItem> Stickers);

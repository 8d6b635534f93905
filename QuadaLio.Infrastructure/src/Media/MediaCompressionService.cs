/*
 * Prepares local media files for upload and adds captions to attachment message content. Each
 * public method runs on the thread pool and first validates the path with NormalizeExistingPath.
 * The upload methods then return a PreparedUploadFile that points either at the original file or
 * at a re-encoded temporary copy, and the copy is kept only when it is non-empty and strictly
 * smaller than the original. Images are re-encoded with ImageSharp. Video compression, duration
 * reading and thumbnails call an ffmpeg found by FindExecutableAsync, falling back to the Windows
 * shell service, LibVLC or a drawn poster. AttachmentCaptionContent merges a caption into a
 * message's JSON content.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Shared;
using LibVLCSharp.Shared;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace QuadaLio.Infrastructure.Media;

/// <summary>
/// Adds an optional caption property to an attachment message's JSON payload.
/// </summary>
public static class AttachmentCaptionContent
{
    public static string WithCaption(string content, int messageType, string? caption)
    {
        // A null or whitespace-only caption becomes empty, and content is then returned unchanged
        // for any message type, so the type check below applies only when there is real caption
        // text.
        caption = caption?.Trim() ?? "";
        if (caption.Length == 0) return content;
        if (messageType is not (3 or 5 or 6))
            throw new ArgumentException("仅图片、视频和文件消息可以添加说明");
        // Length is counted in Unicode scalar values (runes), so a character outside the BMP,
        // stored as a surrogate pair, counts once. A 1000-emoji caption passes, while its 2000
        // UTF-16 chars would not pass a plain Length check.
        if (caption.EnumerateRunes().Count() > 1000)
            throw new ArgumentException("附件说明最多1000字");

        // Invalid JSON throws from Parse itself; valid JSON that is not an object, such as an
        // array, yields null from the cast and is reported as invalid content.
        var payload = JsonNode.Parse(content) as JsonObject
            ?? throw new ArgumentException("附件消息内容无效");
        // Overwrites any existing caption property rather than adding a second one.
        payload["caption"] = caption;
        return payload.ToJsonString();
    }
}

/// <summary>
/// 仅做可确认可用的媒体整理。
/// </summary>
public sealed class MediaCompressionService
{
    /// <summary>
    /// Longest allowed image edge in pixels after re-encoding; larger images are scaled down to fit
    /// a 1024x1024 box.
    /// </summary>
    private const int ExpressionMaxEdge = 1024;
    /// <summary>
    /// Seek offset in seconds used by both the ffmpeg and the LibVLC thumbnail paths.
    /// </summary>
    private const int VideoThumbnailSecond = 1;

    /// <summary>
    /// Decodes the whole image with ImageSharp only to read its size; undecodable files throw from
    /// LoadAsync.
    /// </summary>
    public Task<ImageMetadata> ReadImageMetadataAsync(string filePath, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            var normalizedPath = NormalizeExistingPath(filePath, "请选择有效的图片文件");
            using var image = await SixLabors.ImageSharp.Image.LoadAsync(normalizedPath, cancellationToken);
            if (image.Width <= 0 || image.Height <= 0)
                throw new InvalidOperationException("图片尺寸无效，无法发送");
            return new ImageMetadata(image.Width, image.Height);
        }, cancellationToken);
    }

    public Task<PreparedUploadFile> PrepareImageForUploadAsync(string filePath, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            var normalizedPath = NormalizeExistingPath(filePath, "请选择有效的图片文件");
            var originalInfo = new FileInfo(normalizedPath);
            var extension = Path.GetExtension(normalizedPath).ToLowerInvariant();
            var contentType = ResolveImageContentType(extension);
            var originalName = Path.GetFileName(normalizedPath);
            // These formats are passed through untouched: no re-encode, no EXIF stripping, and
            // original and final sizes are equal.
            if (extension is ".gif" or ".webp" or ".avif" or ".bmp")
                return new PreparedUploadFile(normalizedPath, originalName, contentType, false, originalInfo.Length, originalInfo.Length);

            // The GUID suffix keeps concurrent preparations of files with the same name from
            // colliding in the shared temp directory.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"{Path.GetFileNameWithoutExtension(originalName)}-{Guid.NewGuid():N}{extension}");
            try
            {
                using var image = await SixLabors.ImageSharp.Image.LoadAsync(normalizedPath, cancellationToken);
                // AutoOrient must run before the EXIF profile is dropped, because it reads the
                // orientation tag; clearing EXIF first would leave a rotated photo sideways.
                image.Mutate(context => context.AutoOrient());
                image.Metadata.ExifProfile = null;
                // ResizeMode.Max keeps the aspect ratio inside the box. For example, 4000x3000
                // becomes 1024x768, while 800x1200 is already within bounds for its longest edge
                // only if that edge is at most 1024, so it is left as is.
                if (Math.Max(image.Width, image.Height) > ExpressionMaxEdge)
                    image.Mutate(context => context.Resize(new ResizeOptions
                    {
                        Mode = ResizeMode.Max,
                        Size = new SixLabors.ImageSharp.Size(ExpressionMaxEdge, ExpressionMaxEdge),
                        Sampler = KnownResamplers.Lanczos3
                    }));

                // Only JPEG input is saved as JPEG at quality 92; every other remaining extension
                // is written as PNG at best compression, keeping the original extension in the
                // temp name.
                if (extension is ".jpg" or ".jpeg")
                    await image.SaveAsJpegAsync(tempPath, new JpegEncoder { Quality = 92 }, cancellationToken);
                else
                    await image.SaveAsPngAsync(tempPath, new PngEncoder { CompressionLevel = PngCompressionLevel.BestCompression }, cancellationToken);

                var tempInfo = new FileInfo(tempPath);
                // Re-encoding can make a file larger, for example an already optimized PNG, so the
                // copy wins only when it is strictly smaller; otherwise it is removed and the
                // original is sent.
                if (tempInfo.Length > 0 && tempInfo.Length < originalInfo.Length)
                    return new PreparedUploadFile(tempPath, originalName, contentType, true, originalInfo.Length, tempInfo.Length);

                TryDelete(tempPath);
                return new PreparedUploadFile(normalizedPath, originalName, contentType, false, originalInfo.Length, originalInfo.Length);
            }
            catch
            {
                // Any failure, including cancellation, removes the partial temp file before the
                // exception propagates to the caller.
                TryDelete(tempPath);
                throw;
            }
        }, cancellationToken);
    }

    public Task<PreparedUploadFile> PrepareVideoForUploadAsync(string filePath, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            var normalizedPath = NormalizeExistingPath(filePath, "请选择有效的视频文件");
            var info = new FileInfo(normalizedPath);
            // File type is judged from the path via FileFormatCatalog; the empty second argument
            // is passed as is.
            var format = FileFormatCatalog.Resolve(normalizedPath, "");
            if (format.Kind != FileFormatKind.Video)
                throw new InvalidOperationException("请选择视频文件");

            // 发送前只压缩和整理媒体文件，不会自动发出 IM 消息。
            var compressedPath = await TryCompressVideoAsync(normalizedPath, cancellationToken);
            if (!string.IsNullOrWhiteSpace(compressedPath))
            {
                var compressedInfo = new FileInfo(compressedPath);
                // A compressed result replaces the original only if smaller. Its upload name keeps
                // the original stem but switches to .mp4 and video/mp4, because ffmpeg always
                // writes MP4 here.
                if (compressedInfo.Length > 0 && compressedInfo.Length < info.Length)
                    return new PreparedUploadFile(
                        compressedPath,
                        Path.GetFileNameWithoutExtension(normalizedPath) + ".mp4",
                        "video/mp4",
                        true,
                        info.Length,
                        compressedInfo.Length);
                TryDelete(compressedPath);
            }

            // The fallback keeps the original name and the catalog's MIME type.
            return new PreparedUploadFile(normalizedPath, Path.GetFileName(normalizedPath), format.MimeType, false, info.Length, info.Length);
        }, cancellationToken);
    }

    /// <summary>
    /// Performs no transformation; it only checks that the catalog allows the type and reports the
    /// unchanged size twice.
    /// </summary>
    public Task<PreparedUploadFile> PrepareCommonFileForUploadAsync(string filePath, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var normalizedPath = NormalizeExistingPath(filePath, "请选择有效的文件");
            var format = FileFormatCatalog.Resolve(normalizedPath, "");
            if (!format.CanUpload)
                throw new InvalidOperationException("该文件类型暂不支持上传");

            var info = new FileInfo(normalizedPath);
            return new PreparedUploadFile(normalizedPath, Path.GetFileName(normalizedPath), format.MimeType, false, info.Length, info.Length);
        }, cancellationToken);
    }

    public Task<PreparedUploadFile> PrepareVoiceForUploadAsync(string filePath, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var normalizedPath = NormalizeExistingPath(filePath, "请选择有效的语音文件");
            var format = FileFormatCatalog.Resolve(normalizedPath, "");
            if (format.Kind != FileFormatKind.Voice)
                throw new InvalidOperationException("请选择语音文件");
            // The catalog's extension is compared without a leading dot; any other voice format
            // the catalog recognizes is still rejected here.
            if (format.Extension is not ("mp3" or "wav" or "aac" or "ogg" or "m4a" or "amr"))
                throw new InvalidOperationException("该语音格式暂不支持发送");

            var info = new FileInfo(normalizedPath);
            return new PreparedUploadFile(normalizedPath, Path.GetFileName(normalizedPath), format.MimeType, false, info.Length, info.Length);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns whole seconds, or 0 when the duration cannot be determined. On Windows the shell
    /// service is used; elsewhere ffmpeg's input probe output is parsed.
    /// </summary>
    public Task<int> TryReadVideoDurationAsync(string filePath, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            var normalizedPath = NormalizeExistingPath(filePath, "请选择有效的视频文件");
            if (OperatingSystem.IsWindows())
                return WindowsShellMediaService.TryReadVideoDurationSeconds(normalizedPath);

            // With no ffmpeg available, the duration is reported as 0 rather than failing the
            // send.
            var ffmpegPath = await FindExecutableAsync("ffmpeg", cancellationToken);
            if (string.IsNullOrWhiteSpace(ffmpegPath))
                return 0;

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ffmpeg is given an input but no output, so it only prints stream information;
                // the exit code is therefore not checked and the text is parsed regardless.
                startInfo.ArgumentList.Add("-v");
                startInfo.ArgumentList.Add("info");
                startInfo.ArgumentList.Add("-hide_banner");
                startInfo.ArgumentList.Add("-i");
                startInfo.ArgumentList.Add(normalizedPath);

                using var process = Process.Start(startInfo);
                if (process == null)
                    return 0;

                // Both pipes are drained concurrently before waiting for exit, so a child that
                // fills one pipe's buffer cannot block while the parent waits on the other.
                var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
                var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                var output = await outputTask;
                var error = await errorTask;

                // The Duration line may appear on either stream, so both are searched together.
                return ParseFfmpegDurationSeconds(output + "\n" + error);
            }
            catch
            {
                // Every exception here, including cancellation of the token, yields 0 instead of
                // propagating.
                return 0;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Parses the first "Duration: HH:MM:SS.ff" marker, case-insensitively. For example, "Duration:
    /// 00:01:05.56, start: 0" gives 0*3600 + 1*60 + 5.56 = 65.56, which rounds to 66.
    /// </summary>
    private static int ParseFfmpegDurationSeconds(string text)
    {
        var marker = text.IndexOf("Duration:", StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
            return 0;

        var start = marker + "Duration:".Length;
        var comma = text.IndexOf(',', start);
        // The value ends at the next comma, or runs to the end of the text when there is none
        // after the marker.
        var durationText = comma > start ? text[start..comma] : text[start..];
        var parts = durationText.Trim().Split(':', StringSplitOptions.TrimEntries);
        // A value such as "N/A" splits into a single part and returns 0.
        if (parts.Length != 3)
            return 0;
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return 0;
        }

        // Math.Round uses banker's rounding, so 2.5 seconds gives 2. Max clamps a negative hours
        // or minutes field to 0.
        return Math.Max(0, (int)Math.Round(hours * 3600 + minutes * 60 + seconds));
    }

    /// <summary>
    /// Returns the path of a compressed MP4 in the temp directory, or null. The caller decides
    /// whether to keep it and must delete it otherwise.
    /// </summary>
    private async Task<string?> TryCompressVideoAsync(string filePath, CancellationToken cancellationToken)
    {
        // No compression is attempted on Windows, so Windows uploads always send the original
        // video.
        if (OperatingSystem.IsWindows())
            return null;

        var ffmpegPath = await FindExecutableAsync("ffmpeg", cancellationToken);
        if (string.IsNullOrWhiteSpace(ffmpegPath))
            return null;

        var compressedPath = Path.Combine(
            Path.GetTempPath(),
            $"{Path.GetFileNameWithoutExtension(filePath)}-{Guid.NewGuid():N}.mp4");
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // -y lets ffmpeg overwrite the output without prompting, since a prompt would block
            // with redirected streams.
            startInfo.ArgumentList.Add("-y");
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add(filePath);
            startInfo.ArgumentList.Add("-vf");
            // Caps width at 1280 without upscaling; -2 derives the height from the aspect ratio
            // rounded to an even number, which libx264 needs for its common pixel formats.
            startInfo.ArgumentList.Add("scale='min(1280,iw)':-2");
            startInfo.ArgumentList.Add("-c:v");
            startInfo.ArgumentList.Add("libx264");
            startInfo.ArgumentList.Add("-preset");
            startInfo.ArgumentList.Add("veryfast");
            startInfo.ArgumentList.Add("-crf");
            startInfo.ArgumentList.Add("23");
            startInfo.ArgumentList.Add("-movflags");
            // faststart moves the MP4 index to the start of the file, so playback can begin before
            // the whole file is downloaded.
            startInfo.ArgumentList.Add("+faststart");
            startInfo.ArgumentList.Add("-c:a");
            startInfo.ArgumentList.Add("aac");
            startInfo.ArgumentList.Add("-b:a");
            startInfo.ArgumentList.Add("128k");
            startInfo.ArgumentList.Add(compressedPath);

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                TryDelete(compressedPath);
                return null;
            }

            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            await outputTask;
            await errorTask;

            // A nonzero exit or a missing output falls through to cleanup and null.
            if (process.ExitCode == 0 && File.Exists(compressedPath))
                return compressedPath;
        }
        catch
        {
            // 压缩是送前优化，任何异常都不影响原始文件发送。
        }

        TryDelete(compressedPath);
        return null;
    }

    /// <summary>
    /// Always returns a JPEG path in the temp directory unless an exception escapes. Each step is
    /// tried in order, and the final drawn poster step does not return null.
    /// </summary>
    public Task<string?> TryCreateVideoThumbnailAsync(string filePath, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            var normalizedPath = NormalizeExistingPath(filePath, "请选择有效的视频文件");
            if (OperatingSystem.IsWindows())
            {
                // An empty shell result on Windows goes straight to the drawn poster; ffmpeg and
                // LibVLC are not tried there.
                var windowsThumbnailPath = await WindowsShellMediaService.TryCreateVideoThumbnailAsync(normalizedPath, cancellationToken);
                return string.IsNullOrWhiteSpace(windowsThumbnailPath)
                    ? await CreateVideoPosterThumbnailAsync(normalizedPath, cancellationToken)
                    : windowsThumbnailPath;
            }

            var ffmpegThumbnailPath = await TryCreateVideoThumbnailWithFfmpegAsync(normalizedPath, cancellationToken);
            if (!string.IsNullOrWhiteSpace(ffmpegThumbnailPath))
                return ffmpegThumbnailPath;

            var vlcThumbnailPath = await TryCreateVideoThumbnailWithLibVlcAsync(normalizedPath, cancellationToken);
            if (!string.IsNullOrWhiteSpace(vlcThumbnailPath))
                return vlcThumbnailPath;

            return await CreateVideoPosterThumbnailAsync(normalizedPath, cancellationToken);
        }, cancellationToken);
    }

    private async Task<string?> TryCreateVideoThumbnailWithFfmpegAsync(string normalizedPath, CancellationToken cancellationToken)
    {
        var ffmpegPath = await FindExecutableAsync("ffmpeg", cancellationToken);
        if (string.IsNullOrWhiteSpace(ffmpegPath))
            return null;

        var thumbnailPath = Path.Combine(
            Path.GetTempPath(),
            $"{Path.GetFileNameWithoutExtension(normalizedPath)}-{Guid.NewGuid():N}.jpg");
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-y");
            // Placing -ss before -i makes ffmpeg seek the input to the first second before
            // decoding, then write one frame scaled to at most 720 pixels wide.
            startInfo.ArgumentList.Add("-ss");
            startInfo.ArgumentList.Add(VideoThumbnailSecond.ToString(CultureInfo.InvariantCulture));
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add(normalizedPath);
            startInfo.ArgumentList.Add("-frames:v");
            startInfo.ArgumentList.Add("1");
            startInfo.ArgumentList.Add("-vf");
            startInfo.ArgumentList.Add("scale='min(720,iw)':-2");
            startInfo.ArgumentList.Add("-q:v");
            // -q:v sets JPEG quality on ffmpeg's scale, where lower numbers mean higher quality.
            startInfo.ArgumentList.Add("3");
            startInfo.ArgumentList.Add(thumbnailPath);

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                TryDelete(thumbnailPath);
                return null;
            }

            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            await outputTask;
            await errorTask;

            // An exit code of 0 alone is not trusted; the file must also exist and be non-empty. A
            // video shorter than the seek offset may produce no frame.
            if (process.ExitCode == 0
                && File.Exists(thumbnailPath)
                && new FileInfo(thumbnailPath).Length > 0)
                return thumbnailPath;
        }
        catch
        {
            // 封面生成失败不影响发送。
        }

        TryDelete(thumbnailPath);
        return null;
    }

    private async Task<string?> TryCreateVideoThumbnailWithLibVlcAsync(string normalizedPath, CancellationToken cancellationToken)
    {
        // A fresh directory per call isolates the frames written by the scene filter, so the
        // polling below only sees this video's output.
        var sceneDirectory = Path.Combine(Path.GetTempPath(), $"talnonia-vlc-thumb-{Guid.NewGuid():N}");
        Directory.CreateDirectory(sceneDirectory);
        try
        {
            // Loads LibVLC's native libraries before the first LibVLC instance is created.
            Core.Initialize();
            using var libVlc = new LibVLC(
                "--no-audio",
                "--no-video-title-show",
                "--intf", "dummy");
            using var media = new LibVLCSharp.Shared.Media(libVlc, normalizedPath, FromType.FromPath);
            media.AddOption($":start-time={VideoThumbnailSecond.ToString(CultureInfo.InvariantCulture)}");
            media.AddOption(":run-time=3");
            // The scene filter writes decoded frames as JPEG files with the given prefix. Ratio 1
            // saves every frame, so the first usable file appears as early as possible, and
            // playback starts one second in for at most three seconds.
            media.AddOption(":video-filter=scene");
            media.AddOption(":scene-format=jpg");
            media.AddOption(":scene-ratio=1");
            media.AddOption(":scene-prefix=thumb");
            media.AddOption($":scene-path={sceneDirectory}");
            media.AddOption(":no-audio");

            using var player = new MediaPlayer(media);
            player.Play();
            // The directory is polled every 120 ms for up to six seconds. This covers the
            // three-second run with some startup margin, and after that the method gives up and
            // returns null.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(6);
            while (DateTimeOffset.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The first non-empty JPEG in ordinal name order is picked, which skips a file the
                // filter has created but not yet written.
                var thumbnailSource = Directory.EnumerateFiles(sceneDirectory, "*.jpg")
                    .OrderBy(path => path, StringComparer.Ordinal)
                    .FirstOrDefault(path => new FileInfo(path).Length > 0);
                if (!string.IsNullOrWhiteSpace(thumbnailSource))
                {
                    player.Stop();
                    var thumbnailPath = Path.Combine(
                        Path.GetTempPath(),
                        $"{Path.GetFileNameWithoutExtension(normalizedPath)}-{Guid.NewGuid():N}.jpg");
                    // The frame is copied out before returning, because the finally block deletes
                    // the whole scene directory.
                    File.Copy(thumbnailSource, thumbnailPath, true);
                    return thumbnailPath;
                }
                await Task.Delay(120, cancellationToken);
            }
            player.Stop();
        }
        catch
        {
            // 封面失败不影响发送。
        }
        finally
        {
            TryDeleteDirectory(sceneDirectory);
        }

        return null;
    }

    /// <summary>
    /// The last-resort thumbnail: a 720x405 (16:9) dark image with a play icon, which needs no
    /// decoder and so works for any video.
    /// </summary>
    private static async Task<string> CreateVideoPosterThumbnailAsync(string normalizedPath, CancellationToken cancellationToken)
    {
        var thumbnailPath = Path.Combine(
            Path.GetTempPath(),
            $"{Path.GetFileNameWithoutExtension(normalizedPath)}-{Guid.NewGuid():N}.jpg");
        using var image = new Image<Rgba32>(720, 405, new Rgba32(8, 22, 42));
        DrawPlayPoster(image);
        await image.SaveAsJpegAsync(thumbnailPath, new JpegEncoder { Quality = 88 }, cancellationToken);
        return thumbnailPath;
    }

    /// <summary>
    /// Draws a filled circle of radius 54 at the image centre, (360, 202) for a 720x405 poster,
    /// then a right-pointing white triangle over it. Pixels are overwritten rather than
    /// alpha-blended.
    /// </summary>
    private static void DrawPlayPoster(Image<Rgba32> image)
    {
        var centerX = image.Width / 2;
        var centerY = image.Height / 2;
        const int radius = 54;
        var circleColor = new Rgba32(22, 119, 255, 210);
        var triangleColor = new Rgba32(255, 255, 255, 245);
        image.ProcessPixelRows(accessor =>
        {
            for (var y = centerY - radius; y <= centerY + radius; y++)
            {
                // Casting to uint turns a negative coordinate into a huge value, so one comparison
                // rejects both y < 0 and y >= Height.
                if ((uint)y >= (uint)image.Height)
                    continue;
                var row = accessor.GetRowSpan(y);
                for (var x = centerX - radius; x <= centerX + radius; x++)
                {
                    if ((uint)x >= (uint)image.Width)
                        continue;
                    var dx = x - centerX;
                    var dy = y - centerY;
                    if (dx * dx + dy * dy <= radius * radius)
                        row[x] = circleColor;
                }
            }

            // The triangle spans 56 rows starting 28 above the centre, with its flat side at x =
            // centerX - 14.
            var left = centerX - 14;
            var top = centerY - 28;
            const int triangleHeight = 56;
            for (var row = 0; row < triangleHeight; row++)
            {
                var y = top + row;
                if ((uint)y >= (uint)image.Height)
                    continue;
                // The half-width grows from 0 to 28 at the middle row and then shrinks back. The
                // right edge spans left..left + halfWidth, so the tip sits 28 pixels right of the
                // flat side at the vertical centre.
                var halfTriangleWidth = row <= triangleHeight / 2 ? row : triangleHeight - row;
                var rowSpan = accessor.GetRowSpan(y);
                for (var x = left; x <= left + halfTriangleWidth; x++)
                {
                    if ((uint)x < (uint)image.Width)
                        rowSpan[x] = triangleColor;
                }
            }
        });
    }

    /// <summary>
    /// Recursive delete of a temp directory; failures are ignored.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
            // 临时目录清理失败不影响附件发送。
        }
    }

    /// <summary>
    /// Returns the trimmed path; a null path is treated as empty. A missing file raises
    /// FileNotFoundException with the caller's message, and an empty file raises
    /// InvalidOperationException.
    /// </summary>
    private static string NormalizeExistingPath(string filePath, string message)
    {
        var normalizedPath = (filePath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedPath) || !File.Exists(normalizedPath))
            throw new FileNotFoundException(message, normalizedPath);

        var info = new FileInfo(normalizedPath);
        if (info.Length <= 0)
            throw new InvalidOperationException("文件大小为 0，无法发送");
        return normalizedPath;
    }

    /// <summary>
    /// Expects the lowercase extension including its dot, as produced by
    /// PrepareImageForUploadAsync. Unknown extensions map to application/octet-stream.
    /// </summary>
    private static string ResolveImageContentType(string extension)
    {
        return extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".avif" => "image/avif",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Safe to call on a path that was never created; a missing file is simply skipped.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // 临时文件清理失败不影响后续媒体选择。
        }
    }

    /// <summary>
    /// Returns a full path or an empty string, never null. Bundled copies are checked first, then
    /// common Homebrew and system locations on non-Windows, and finally a which or where.exe lookup
    /// on PATH.
    /// </summary>
    private static async Task<string> FindExecutableAsync(string executableName, CancellationToken cancellationToken)
    {
        var bundled = FindBundledExecutable(executableName);
        if (!string.IsNullOrWhiteSpace(bundled))
            return bundled;

        if (!OperatingSystem.IsWindows())
        {
            foreach (var candidate in new[] { "/opt/homebrew/bin/" + executableName, "/usr/local/bin/" + executableName, "/usr/bin/" + executableName })
            {
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        var command = OperatingSystem.IsWindows() ? "where.exe" : "which";
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = command,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add(executableName);

            using var process = Process.Start(startInfo);
            if (process == null)
                return string.Empty;
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // A nonzero exit from which or where.exe means the name was not found.
            if (process.ExitCode != 0)
                return string.Empty;
            var output = await outputTask;
            // where.exe can list several matches on separate lines, and only the first is used.
            return output
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()
                ?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// ffmpeg is looked up under the bundled name ffmpeg-dist, while other executables keep their
    /// own name. The app folder is searched first, then runtimes/&lt;rid&gt;/native, then native.
    /// </summary>
    private static string FindBundledExecutable(string executableName)
    {
        var isWindows = OperatingSystem.IsWindows();
        var fileName = executableName == "ffmpeg"
            ? isWindows ? "ffmpeg-dist.exe" : "ffmpeg-dist"
            : isWindows ? executableName + ".exe" : executableName;
        var runtimeId = ResolveRuntimeId();
        var baseDirectory = AppContext.BaseDirectory;
        foreach (var candidate in new[]
        {
            Path.Combine(baseDirectory, fileName),
            Path.Combine(baseDirectory, "runtimes", runtimeId, "native", fileName),
            Path.Combine(baseDirectory, "native", fileName)
        })
        {
            if (!File.Exists(candidate))
                continue;
            // Bundled files may lose their execute bit when copied, so chmod +x is applied before
            // the path is returned.
            EnsureExecutablePermission(candidate);
            return candidate;
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds identifiers such as osx-arm64 or linux-x64; any architecture other than Arm64 or X86
    /// is treated as x64.
    /// </summary>
    private static string ResolveRuntimeId()
    {
        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            _ => "x64"
        };

        if (OperatingSystem.IsMacOS())
            return "osx-" + architecture;
        if (OperatingSystem.IsWindows())
            return "win-" + architecture;
        return "linux-" + architecture;
    }

    private static void EnsureExecutablePermission(string path)
    {
        if (OperatingSystem.IsWindows())
            return;

        try
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = "chmod";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.ArgumentList.Add("+x");
            startInfo.ArgumentList.Add(path);
            using var process = Process.Start(startInfo);
            // Waits at most 1.2 seconds and ignores the result; a chmod that did not work surfaces
            // later when the executable is started.
            process?.WaitForExit(1200);
        }
        catch
        {
            // chmod 失败时仍交给系统执行阶段给出真实错误。
        }
    }
}

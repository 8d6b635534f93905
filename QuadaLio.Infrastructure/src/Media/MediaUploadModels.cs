/*
 * Describes a file ready for upload and streams it as HTTP request content. PreparedUploadFile
 * holds the path, the multipart file name, the MIME type and the sizes. It deletes the file on
 * disposal only when the file is marked temporary. ProgressStreamContent copies the path and type
 * from it, writes the file to the request stream in 64 KB chunks and reports the fraction sent.
 */
using System.Net.Http.Headers;
using System.Net;

namespace QuadaLio.Infrastructure.Media;

public sealed class PreparedUploadFile : IDisposable
{
    public PreparedUploadFile(
        string filePath,
        string fileName,
        string contentType,
        bool isTemporary,
        long originalSize,
        long preparedSize)
    {
        FilePath = filePath;
        FileName = fileName;
        ContentType = contentType;
        IsTemporary = isTemporary;
        OriginalSize = originalSize;
        PreparedSize = preparedSize;
    }

    public string FilePath { get; }

    public string FileName { get; }

    public string ContentType { get; }

    public bool IsTemporary { get; }

    public long OriginalSize { get; }

    public long PreparedSize { get; }

    /// <summary>
    /// Files that are not temporary belong to the caller and stay in place. Delete errors are
    /// swallowed, so disposal does not throw on file I/O failures.
    /// </summary>
    public void Dispose()
    {
        if (!IsTemporary)
        {
            return;
        }

        try
        {
            if (System.IO.File.Exists(FilePath))
            {
                System.IO.File.Delete(FilePath);
            }
        }
        catch
        {
        }
    }
}

internal sealed class ProgressStreamContent : HttpContent
{
    private const int BufferSize = 64 * 1024;
    private readonly string _filePath;
    private readonly IProgress<double>? _progress;
    private readonly long _length;

    public ProgressStreamContent(PreparedUploadFile file, IProgress<double>? progress)
    {
        _filePath = file.FilePath;
        _progress = progress;
        // The length is captured once here and TryComputeLength returns it, so the request gets a
        // known Content-Length.
        _length = new FileInfo(file.FilePath).Length;
        Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
    }

    protected override async Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext? context)
    {
        await using var source = System.IO.File.OpenRead(_filePath);
        var buffer = new byte[BufferSize];
        long uploaded = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer);
            if (read <= 0)
            {
                break;
            }

            await stream.WriteAsync(buffer.AsMemory(0, read));
            uploaded += read;
            if (_length > 0 && !Infrastructure.Http.SecureHttpHashContext.IsHashing)
            {
                // Progress is capped at 0.98 so that the upload methods can report 1 only after
                // the server reply is read. For example, 640 KB sent of 650 KB gives 0.985, which
                // is reported as 0.98. Nothing is reported for an empty file or while the hashing
                // flag is set.
                _progress?.Report(Math.Clamp((double)uploaded / _length, 0, 0.98));
            }
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return true;
    }
}

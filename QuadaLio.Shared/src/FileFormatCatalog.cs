/*
 * Maps a file path, name or bare extension, plus an optional MIME type from the caller, to a
 * FileFormatInfo describing its kind, category, display name, MIME type, preview mode and whether
 * it may be opened or uploaded. Resolve lowers the name to an extension through GetExtension and
 * looks it up in a case-insensitive table that BuildFormats fills once. When the extension is
 * missing from the table, FromMime classifies by the MIME prefix instead. FormatSize is a separate
 * helper that turns a byte count into a short human-readable size.
 */
namespace QuadaLio.Shared;

/// <summary>
/// MimeType is null where no MIME type applies.
/// </summary>
public sealed record FileFormatInfo(
    string Extension,
    string IconKey,
    FileFormatKind Kind,
    FileCategory Category,
    string DisplayName,
    string? MimeType,
    FilePreviewKind PreviewKind,
    bool CanOpenExternally,
    bool CanUpload);

/// <summary>
/// Stateless apart from the two static tables, which are built once when the type is first used and
/// only read afterwards.
/// </summary>
public static class FileFormatCatalog
{
    /// <summary>
    /// Multi-part extensions are tested before the last-dot split, because "backup.tar.gz" would
    /// otherwise come out as "gz".
    /// </summary>
    private static readonly string[] CompoundExtensions = ["tar.gz", "tar.bz2", "tar.xz"];
    private static readonly IReadOnlyDictionary<string, (FileFormatKind Kind, FileCategory Category, string? Mime)> Formats = BuildFormats();

    /// <summary>
    /// With no MIME type, an extension that is not in the table falls through FromMime to Unknown
    /// and an application/octet-stream MIME type.
    /// </summary>
    public static FileFormatInfo Resolve(string pathOrName) => Resolve(pathOrName, string.Empty);

    /// <summary>
    /// Accepts a path, a file name or a bare extension ("pdf", ".pdf"); the MIME type given by the
    /// caller decides only when the extension is not in the table.
    /// </summary>
    public static FileFormatInfo Resolve(string pathOrName, string? mime)
    {
        var extension = GetExtension(pathOrName);
        // The caller's MIME type is trimmed and lowercased so the prefix checks in FromMime and
        // the fallback below see one form; for example, " IMAGE/PNG " becomes "image/png".
        var givenMime = (mime ?? string.Empty).Trim().ToLowerInvariant();
        // Example: "photo.xyz" with "image/png" misses the table, and FromMime returns Image and
        // RasterImage, which give an Image preview.
        if (!Formats.TryGetValue(extension, out var format))
        {
            format = FromMime(givenMime);
        }

        var category = format.Category;
        var kind = format.Kind;
        // The MIME type in the table wins. A null entry such as "azw" takes the caller's MIME
        // type, or application/octet-stream when none was given. An Unknown result from FromMime
        // also lands here, so "application/zip" on an unlisted extension is kept as given.
        var mimeType = format.Mime ?? (string.IsNullOrWhiteSpace(givenMime) ? "application/octet-stream" : givenMime);
        // Audio, voice, document, code and other kinds not named here fall to System preview,
        // handled by the operating system.
        var preview = kind switch
        {
            FileFormatKind.Image or FileFormatKind.SvgImage => FilePreviewKind.Image,
            FileFormatKind.Video => FilePreviewKind.Video,
            FileFormatKind.Executable or FileFormatKind.Unknown => FilePreviewKind.External,
            _ => FilePreviewKind.System
        };
        // Example: "C:\Docs\Report.PDF" yields extension "pdf", kind Pdf, category Ebook and MIME
        // type application/pdf, with System preview and both flags true. An empty name yields
        // extension "" and CanUpload false.
        return new FileFormatInfo(
            extension,
            FileTypeIconCatalog.Resolve(extension, category),
            kind,
            category,
            DisplayNameOf(category),
            mimeType,
            preview,
            kind != FileFormatKind.Executable,
            !string.IsNullOrWhiteSpace(pathOrName));
    }

    /// <summary>
    /// Gives one decimal at most, with invariant culture, so the separator is always a dot.
    /// </summary>
    public static string FormatSize(long size)
    {
        // Anything under 1 KB is shown in bytes, and negative sizes are clamped to "0 B".
        if (size < 1024)
        {
            return $"{Math.Max(size, 0)} B";
        }

        string[] units = ["KB", "MB", "GB", "TB"];
        double value = size;
        // Starts at -1 because the loop always runs at least once for size >= 1024, leaving unit
        // at 0 or higher before it indexes units.
        var unit = -1;
        // Stops at TB even for larger values. Example: 1536 divides once to 1.5 and gives "1.5
        // KB"; 1048576 divides twice and gives "1 MB".
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} {units[unit]}";
    }

    private static string GetExtension(string pathOrName)
    {
        // Backslashes become forward slashes so that Windows-style paths split correctly on every
        // platform. The result is lowercased, so returned extensions are always lowercase.
        var name = Path.GetFileName((pathOrName ?? string.Empty).Trim().Replace('\\', '/')).ToLowerInvariant();
        foreach (var compound in CompoundExtensions)
        {
            // The "name == compound" case lets a bare "tar.gz" passed as an extension resolve the
            // same way as a full file name.
            if (name.EndsWith("." + compound, StringComparison.Ordinal) || name == compound)
            {
                return compound;
            }
        }

        // A bare extension such as "pdf" or ".pdf" is taken as it is.
        var dot = name.LastIndexOf('.');
        // A name without a dot, such as "makefile", is returned whole and so misses the table. A
        // trailing dot, as in "file.", gives an empty extension.
        return dot >= 0 ? name[(dot + 1)..] : name;
    }

    /// <summary>
    /// Only the top-level type prefix is checked. Unknown carries a null MIME type so that Resolve
    /// keeps the caller's original string.
    /// </summary>
    private static (FileFormatKind, FileCategory, string?) FromMime(string mime)
    {
        if (mime.StartsWith("image/", StringComparison.Ordinal)) return (FileFormatKind.Image, FileCategory.RasterImage, mime);
        if (mime.StartsWith("video/", StringComparison.Ordinal)) return (FileFormatKind.Video, FileCategory.Video, mime);
        if (mime.StartsWith("audio/", StringComparison.Ordinal)) return (FileFormatKind.Audio, FileCategory.Audio, mime);
        if (mime.StartsWith("text/", StringComparison.Ordinal)) return (FileFormatKind.Text, FileCategory.PlainText, mime);
        return (FileFormatKind.Unknown, FileCategory.Unknown, null);
    }

    /// <summary>
    /// The label depends only on the category, so different kinds in one category, such as Voice
    /// and Audio, share a name; any unlisted category gets the catch-all label.
    /// </summary>
    private static string DisplayNameOf(FileCategory category) => category switch
    {
        FileCategory.OfficeDocument => "办公文档",
        FileCategory.Ebook => "电子书",
        FileCategory.PlainText => "纯文本",
        FileCategory.RasterImage => "位图",
        FileCategory.VectorImage => "矢量图",
        FileCategory.CameraRaw => "相机 RAW",
        FileCategory.IconCursor => "图标/光标",
        FileCategory.Video => "视频",
        FileCategory.Audio => "音频",
        FileCategory.Subtitle => "字幕",
        FileCategory.Archive => "压缩包",
        FileCategory.DiskImage => "磁盘镜像",
        FileCategory.WindowsProgram => "Windows 程序",
        FileCategory.UnixProgram => "Linux/Mac 程序",
        FileCategory.MobilePackage => "移动端安装包",
        FileCategory.Java => "Java 文件",
        FileCategory.SourceCode => "源代码",
        FileCategory.WebFile => "网页文件",
        FileCategory.Configuration => "配置文件",
        FileCategory.TabularData => "表格数据",
        FileCategory.LogTemporary => "日志/临时文件",
        FileCategory.Database => "数据库",
        FileCategory.Font => "字体",
        FileCategory.Model3D => "3D 模型",
        FileCategory.Cad => "工业 CAD",
        FileCategory.SystemLibrary => "系统库/驱动",
        FileCategory.Firmware => "固件镜像",
        FileCategory.Certificate => "证书/密钥",
        _ => "其他文件"
    };

    private static IReadOnlyDictionary<string, (FileFormatKind, FileCategory, string?)> BuildFormats()
    {
        // The ignore-case comparer is a second guard on top of GetExtension's lowercasing. Add
        // writes through the indexer, so a later Add of the same extension replaces the earlier
        // entry instead of throwing.
        var map = new Dictionary<string, (FileFormatKind, FileCategory, string?)>(StringComparer.OrdinalIgnoreCase);
        void Add(FileFormatKind kind, FileCategory category, params (string Ext, string? Mime)[] items)
        {
            foreach (var (ext, mime) in items) map[ext] = (kind, category, mime);
        }

        // Every Word, Excel, PowerPoint and WPS group below shares this category and differs only
        // in kind.
        const FileCategory Office = FileCategory.OfficeDocument;
        Add(FileFormatKind.Pdf, FileCategory.Ebook, ("pdf", "application/pdf"));
        Add(FileFormatKind.Word, Office, ("doc", "application/msword"), ("docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
            ("dot", "application/msword"), ("dotx", "application/vnd.openxmlformats-officedocument.wordprocessingml.template"),
            ("odt", "application/vnd.oasis.opendocument.text"), ("rtf", "application/rtf"));
        Add(FileFormatKind.WpsWriter, Office, ("wps", "application/vnd.ms-works"));
        Add(FileFormatKind.Excel, Office, ("xls", "application/vnd.ms-excel"), ("xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
            ("xlsm", "application/vnd.ms-excel.sheet.macroenabled.12"), ("xlsb", "application/vnd.ms-excel.sheet.binary.macroenabled.12"),
            ("ods", "application/vnd.oasis.opendocument.spreadsheet"));
        // A non-null placeholder such as application/octet-stream still counts as a table value,
        // so it overrides any MIME type the caller supplies for "et" and "dps".
        Add(FileFormatKind.WpsSheet, Office, ("et", "application/octet-stream"));
        Add(FileFormatKind.PowerPoint, Office, ("ppt", "application/vnd.ms-powerpoint"), ("pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation"),
            ("pptm", "application/vnd.ms-powerpoint.presentation.macroenabled.12"), ("potx", "application/vnd.openxmlformats-officedocument.presentationml.template"),
            ("odp", "application/vnd.oasis.opendocument.presentation"));
        Add(FileFormatKind.WpsPresentation, Office, ("dps", "application/octet-stream"));
        // Ebook formats are Text kind, unlike "pdf" above, which has its own Pdf kind in the same
        // Ebook category.
        Add(FileFormatKind.Text, FileCategory.Ebook, ("epub", "application/epub+zip"), ("mobi", "application/x-mobipocket-ebook"), ("azw", null), ("azw3", null),
            ("djvu", "image/vnd.djvu"), ("fb2", null), ("cbz", "application/vnd.comicbook+zip"), ("cbr", "application/vnd.comicbook-rar"));
        Add(FileFormatKind.Text, FileCategory.PlainText, ("txt", "text/plain"), ("md", "text/markdown"), ("markdown", "text/markdown"));
        Add(FileFormatKind.Image, FileCategory.RasterImage, ("jpg", "image/jpeg"), ("jpeg", "image/jpeg"), ("png", "image/png"), ("gif", "image/gif"),
            ("bmp", "image/bmp"), ("webp", "image/webp"), ("tif", "image/tiff"), ("tiff", "image/tiff"), ("heic", "image/heic"), ("heif", "image/heif"),
            ("avif", "image/avif"));
        Add(FileFormatKind.SvgImage, FileCategory.VectorImage, ("svg", "image/svg+xml"));
        Add(FileFormatKind.Design, FileCategory.VectorImage, ("ai", "application/postscript"), ("eps", "application/postscript"), ("cdr", null));
        Add(FileFormatKind.Design, FileCategory.RasterImage, ("psd", "image/vnd.adobe.photoshop"), ("psb", null), ("xcf", null), ("kra", null), ("sketch", null), ("fig", null));
        Add(FileFormatKind.Image, FileCategory.CameraRaw, ("cr2", null), ("cr3", null), ("nef", null), ("arw", null), ("orf", null), ("rw2", null), ("dng", "image/x-adobe-dng"));
        Add(FileFormatKind.Icon, FileCategory.IconCursor, ("ico", "image/x-icon"), ("cur", null), ("icns", "image/icns"));
        Add(FileFormatKind.Video, FileCategory.Video, ("mp4", "video/mp4"), ("m4v", "video/x-m4v"), ("avi", "video/x-msvideo"), ("mkv", "video/x-matroska"),
            ("mov", "video/quicktime"), ("flv", "video/x-flv"), ("f4v", "video/mp4"), ("wmv", "video/x-ms-wmv"), ("webm", "video/webm"), ("ts", "video/mp2t"),
            ("mts", "video/mp2t"), ("m2ts", "video/mp2t"), ("rmvb", "application/vnd.rn-realmedia-vbr"), ("rm", "application/vnd.rn-realmedia"), ("ogv", "video/ogg"),
            ("3gp", "video/3gpp"));
        // Voice and Audio are separate kinds in the same Audio category; both get System preview
        // and the same display name.
        Add(FileFormatKind.Voice, FileCategory.Audio, ("mp3", "audio/mpeg"), ("wav", "audio/wav"), ("aac", "audio/aac"), ("ogg", "audio/ogg"), ("m4a", "audio/mp4"),
            ("amr", "audio/amr"), ("opus", "audio/opus"));
        Add(FileFormatKind.Audio, FileCategory.Audio, ("flac", "audio/flac"), ("ape", null), ("wma", "audio/x-ms-wma"), ("alac", null), ("pcm", null),
            ("mid", "audio/midi"), ("midi", "audio/midi"), ("kar", "audio/midi"));
        Add(FileFormatKind.Text, FileCategory.Subtitle, ("srt", "application/x-subrip"), ("ass", null), ("ssa", null), ("sub", null), ("idx", null), ("vtt", "text/vtt"));
        Add(FileFormatKind.Archive, FileCategory.Archive, ("zip", "application/zip"), ("7z", "application/x-7z-compressed"), ("rar", "application/vnd.rar"),
            ("tar", "application/x-tar"), ("tar.gz", "application/gzip"), ("tgz", "application/gzip"), ("tar.bz2", "application/x-bzip2"),
            ("tar.xz", "application/x-xz"), ("gz", "application/gzip"), ("bz2", "application/x-bzip2"), ("xz", "application/x-xz"), ("zst", "application/zstd"),
            ("cab", "application/vnd.ms-cab-compressed"), ("lzh", null));
        Add(FileFormatKind.DiskImage, FileCategory.DiskImage, ("iso", "application/x-iso9660-image"), ("img", null), ("cue", null), ("nrg", null), ("mds", null),
            ("dmg", "application/x-apple-diskimage"), ("vhd", null), ("vhdx", null), ("vdi", null), ("qcow2", null));
        Add(FileFormatKind.Executable, FileCategory.WindowsProgram, ("exe", "application/vnd.microsoft.portable-executable"), ("com", null), ("msi", "application/x-msi"),
            ("scr", null), ("bat", null), ("cmd", null), ("ps1", null));
        Add(FileFormatKind.Executable, FileCategory.UnixProgram, ("sh", "application/x-sh"), ("elf", null), ("app", null));
        Add(FileFormatKind.Executable, FileCategory.MobilePackage, ("apk", "application/vnd.android.package-archive"), ("aab", null), ("ipa", null));
        // Java archives take Archive kind but Java category, so their icon and label come from
        // Java while their kind behaves like other archives.
        Add(FileFormatKind.Archive, FileCategory.Java, ("jar", "application/java-archive"), ("war", "application/java-archive"));
        Add(FileFormatKind.Code, FileCategory.Java, ("java", "text/x-java-source"), ("class", "application/java-vm"));
        Add(FileFormatKind.Code, FileCategory.SourceCode, ("c", "text/x-c"), ("h", "text/x-c"), ("cpp", "text/x-c++"), ("hpp", "text/x-c++"), ("cs", "text/plain"),
            ("py", "text/x-python"), ("go", "text/plain"), ("rs", "text/plain"), ("js", "text/javascript"), ("lua", "text/plain"), ("php", "text/plain"),
            ("rb", "text/plain"), ("pl", "text/plain"), ("swift", "text/plain"), ("kt", "text/plain"), ("vue", "text/plain"), ("jsx", "text/javascript"),
            ("tsx", "text/plain"), ("scss", "text/plain"), ("sass", "text/plain"), ("less", "text/plain"));
        Add(FileFormatKind.Code, FileCategory.WebFile, ("html", "text/html"), ("htm", "text/html"), ("css", "text/css"), ("swf", "application/x-shockwave-flash"));
        Add(FileFormatKind.Code, FileCategory.Configuration, ("json", "application/json"), ("xml", "application/xml"), ("yaml", "application/yaml"),
            ("yml", "application/yaml"), ("ini", "text/plain"), ("conf", "text/plain"), ("env", "text/plain"), ("toml", "text/plain"));
        Add(FileFormatKind.Text, FileCategory.TabularData, ("csv", "text/csv"), ("tsv", "text/tab-separated-values"));
        Add(FileFormatKind.Text, FileCategory.LogTemporary, ("log", "text/plain"), ("tmp", null), ("bak", null), ("cache", null), ("part", null),
            ("dat", null), ("torrent", "application/x-bittorrent"));
        Add(FileFormatKind.Database, FileCategory.Database, ("sql", "application/sql"), ("sqlite", "application/vnd.sqlite3"), ("db", null), ("mdb", null),
            ("accdb", null), ("frm", null), ("ibd", null), ("mdf", null), ("ldf", null));
        Add(FileFormatKind.Font, FileCategory.Font, ("ttf", "font/ttf"), ("otf", "font/otf"), ("woff", "font/woff"), ("woff2", "font/woff2"),
            ("eot", "application/vnd.ms-fontobject"));
        Add(FileFormatKind.Design, FileCategory.Model3D, ("blend", null), ("obj", "model/obj"), ("fbx", null), ("stl", "model/stl"), ("max", null), ("ma", null),
            ("mb", null), ("c4d", null));
        Add(FileFormatKind.Design, FileCategory.Cad, ("step", "model/step"), ("stp", "model/step"), ("dwg", "image/vnd.dwg"), ("dxf", "image/vnd.dxf"), ("skp", null));
        // Executable kind gives libraries External preview and sets CanOpenExternally to false, as
        // it does for the program categories above.
        Add(FileFormatKind.Executable, FileCategory.SystemLibrary, ("dll", null), ("sys", null), ("so", null), ("ko", null), ("a", null));
        // Unknown kind gives External preview while CanOpenExternally stays true, because only
        // Executable turns it off; the category still supplies a specific display name.
        Add(FileFormatKind.Unknown, FileCategory.Firmware, ("bin", null), ("hex", null), ("rom", null), ("efi", null));
        Add(FileFormatKind.Unknown, FileCategory.Certificate, ("crt", "application/x-x509-ca-cert"), ("pem", "application/x-pem-file"),
            ("cer", "application/pkix-cert"), ("p12", "application/x-pkcs12"), ("pfx", "application/x-pkcs12"), ("key", null));
        return map;
    }
}

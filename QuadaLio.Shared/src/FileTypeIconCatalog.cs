/*
 * Maps a file extension plus its category to an icon key string. Resolve first applies a few
 * overrides for extensions whose icon depends on the category. It then looks the extension up in a
 * case-insensitive table and finally falls back to a per-category default, ending at "file". The
 * table is built once by BuildIconKeys when the class is first used and is only read afterwards.
 */
namespace QuadaLio.Shared;

public static class FileTypeIconCatalog
{
    private static readonly IReadOnlyDictionary<string, string> IconKeys = BuildIconKeys();

    /// <summary>
    /// Extensions are matched without a leading dot, since no table key has one. A compound
    /// extension such as "tar.gz" resolves only when the caller passes it whole. Example: ("PNG",
    /// any category) gives "image" from the table, while ("xyz", Audio) misses the table and gives
    /// "audio".
    /// </summary>
    public static string Resolve(string extension, FileCategory category)
    {
        // Checked before the table, which maps "ts" to "video". So ("ts", SourceCode) gives
        // "typescript", while "ts" with any other category gives "video".
        if (extension.Equals("ts", StringComparison.OrdinalIgnoreCase))
        {
            return category == FileCategory.SourceCode ? "typescript" : "video";
        }

        // Overrides the table entries ("bin" to "firmware", "mdf" to "database") only for
        // DiskImage. So ("bin", DiskImage) gives "disk_image", but ("bin", Archive) still gives
        // "firmware".
        if ((extension.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
             extension.Equals("mdf", StringComparison.OrdinalIgnoreCase)) &&
            category == FileCategory.DiskImage)
        {
            return "disk_image";
        }

        if (IconKeys.TryGetValue(extension, out var iconKey))
        {
            return iconKey;
        }

        // Reached only for extensions absent from the table. RasterImage and CameraRaw share the
        // "image" key, and any category not listed here yields the generic "file".
        return category switch
        {
            FileCategory.RasterImage or FileCategory.CameraRaw => "image",
            FileCategory.Video => "video",
            FileCategory.Audio => "audio",
            FileCategory.Archive => "archive",
            FileCategory.DiskImage => "disk_image",
            FileCategory.Database => "database",
            FileCategory.Font => "font",
            FileCategory.Certificate => "certificate",
            _ => "file"
        };
    }

    private static IReadOnlyDictionary<string, string> BuildIconKeys()
    {
        // OrdinalIgnoreCase makes "JPG" and "jpg" the same key, so callers need not lower-case
        // extensions.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Add(map, "word", "doc", "docx", "dot", "dotx", "odt", "odg", "rtf", "wps");
        Add(map, "spreadsheet", "xls", "xlsx", "xlsm", "xlsb", "ods", "et", "csv", "tsv");
        Add(map, "presentation", "ppt", "pptx", "pptm", "potx", "odp", "dps");
        Add(map, "pdf", "pdf");
        Add(map, "ebook", "epub", "mobi", "azw", "azw3", "cbz", "cbr", "cb7", "djvu", "fb2");
        // These extensions get the same "file" key that Resolve returns as its last fallback.
        Add(map, "file", "txt", "tmp", "bak", "cache", "part", "torrent");
        Add(map, "markdown", "md", "markdown");
    
        Add(map, "image", "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "webp", "heic", "heif", "avif", "xcf", "kra", "cr2", "cr3", "nef", "arw", "orf", "rw2", "dng");
        Add(map, "photoshop", "psd", "psb");
        Add(map, "illustrator", "ai", "eps", "cdr");
        Add(map, "svg", "svg");
        Add(map, "sketch", "sketch");
        Add(map, "figma", "fig");
        Add(map, "icon", "ico", "cur", "icns");
    
        Add(map, "video", "mp4", "m4v", "avi", "mkv", "mov", "flv", "f4v", "wmv", "webm", "ts", "mts", "m2ts", "rmvb", "rm", "ogv");
        Add(map, "audio", "mp3", "aac", "m4a", "flac", "ape", "wav", "wma", "ogg", "opus", "alac", "pcm", "mid", "midi", "kar");
        Add(map, "subtitle", "srt", "ass", "ssa", "sub", "idx", "vtt");
    
        Add(map, "archive", "zip", "7z", "rar", "tar", "tar.gz", "tgz", "tar.bz2", "tar.xz", "gz", "bz2", "xz", "zst", "cab", "lzh");
        Add(map, "disk_image", "iso", "img", "cue", "nrg", "mds", "dmg", "vhd", "vhdx", "vdi", "qcow2");
    
        Add(map, "windows_app", "exe", "com", "msi", "scr");
        Add(map, "batch", "bat", "cmd");
        Add(map, "powershell", "ps1");
        Add(map, "shell", "sh", "elf");
        Add(map, "mac_app", "app");
        Add(map, "android_app", "apk", "aab");
        Add(map, "ios_app", "ipa");
        Add(map, "jar", "jar", "war");
        Add(map, "java_class", "class");
    
        Add(map, "c", "c");
        Add(map, "h", "h");
        Add(map, "cpp", "cpp");
        Add(map, "hpp", "hpp");
        Add(map, "csharp", "cs");
        Add(map, "java", "java");
        Add(map, "python", "py");
        Add(map, "go", "go");
        Add(map, "rust", "rs");
        Add(map, "javascript", "js");
        Add(map, "lua", "lua");
        Add(map, "php", "php");
        Add(map, "ruby", "rb");
        Add(map, "perl", "pl");
        Add(map, "swift", "swift");
        Add(map, "kotlin", "kt");
        Add(map, "html", "html", "htm");
        Add(map, "css", "css");
        Add(map, "sass", "scss", "sass");
        Add(map, "less", "less");
        Add(map, "vue", "vue");
        Add(map, "react", "jsx");
        Add(map, "react_ts", "tsx");
        Add(map, "json", "json");
        Add(map, "xml", "xml");
        Add(map, "yaml", "yaml", "yml");
        Add(map, "config", "ini", "conf", "env");
        Add(map, "toml", "toml");
        Add(map, "log", "log", "dat");
        Add(map, "database", "sql", "sqlite", "db", "mdb", "accdb", "frm", "ibd", "mdf", "ldf");
        Add(map, "font", "ttf", "otf", "woff", "woff2", "eot");
    
        Add(map, "blender", "blend");
        Add(map, "model_3d", "obj", "fbx", "stl", "max", "ma", "mb", "c4d");
        Add(map, "cad", "step", "stp", "dwg", "dxf", "skp");
        Add(map, "library", "dll", "sys", "so", "ko");
        Add(map, "static_library", "a");
        Add(map, "firmware", "bin", "hex", "rom", "efi");
        Add(map, "certificate", "crt", "pem", "cer", "p12", "pfx");
        Add(map, "key", "key");
        Add(map, "flash", "swf");
    
        return map;
    }

    /// <summary>
    /// Uses the indexer rather than Dictionary.Add, so an extension listed twice does not throw.
    /// The later call wins, which makes the order of Add calls in BuildIconKeys significant for any
    /// repeated extension.
    /// </summary>
    private static void Add(IDictionary<string, string> map, string iconKey, params string[] extensions)
    {
        foreach (var extension in extensions)
        {
            map[extension] = iconKey;
        }
    }
}

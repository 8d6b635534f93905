namespace QuadaLio.Shared;

/// <summary>
/// Bit flags, so a format can carry several kinds at once; values must stay distinct powers of two.
/// </summary>
[Flags]
public enum FileFormatKind
{
    None = 0,
    Document = 1 << 0,
    Spreadsheet = 1 << 1,
    Presentation = 1 << 2,
    Pdf = 1 << 3,
    Text = 1 << 4,
    Archive = 1 << 5,
    Media = 1 << 6,
    Code = 1 << 7,
    Web = 1 << 8,
    Data = 1 << 9,
    Certificate = 1 << 10,
    Font = 1 << 11,
    Model = 1 << 12,
    DiskImage = 1 << 13,
    Package = 1 << 14,
}

/// <summary>
/// Unlike FileFormatKind, this is a single value, with Unknown as the default for unmatched files.
/// </summary>
public enum FileCategory
{
    Unknown,
    Document,
    Image,
    Audio,
    Video,
    Archive,
    Text,
    Code,
    Web,
    Data,
    Spreadsheet,
    Presentation,
    Pdf,
    Certificate,
    Font,
    Model,
    DiskImage,
    Package
}

public enum FilePreviewKind
{
    None,
    Text,
    Markdown,
    Csv,
    Json,
    Xml,
    Spreadsheet,
    Presentation,
    Pdf,
    Image,
    Audio,
    Video,
    Code,
    Web,
    Archive,
    Certificate,
    Font
}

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

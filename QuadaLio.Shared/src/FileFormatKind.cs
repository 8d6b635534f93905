/*
 * Lists the specific formats a file can be recognised as, with Unknown as the zero default.
 */
namespace QuadaLio.Shared;

public enum FileFormatKind
{
    Unknown,
    Pdf,
    Word,
    WpsWriter,
    Excel,
    WpsSheet,
    PowerPoint,
    WpsPresentation,
    Image,
    Icon,
    Video,
    Audio,
    Archive,
    DiskImage,
    Text,
    Code,
    Design,
    Database,
    Font,
    Executable,
    Voice,
    SvgImage
}

/*
 * Kinds of preview a file can get. None is the default.
 */
namespace QuadaLio.Shared;

public enum FilePreviewKind
{
    None,
    Image,
    Video,
    System,
    External
}

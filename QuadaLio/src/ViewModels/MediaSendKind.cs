namespace QuadaLio.ViewModels;

/// <summary>
/// How a picked file is sent: as an image, a video or a plain file.
/// </summary>
internal enum MediaSendKind
{
    Image,
    Video,
    File
}

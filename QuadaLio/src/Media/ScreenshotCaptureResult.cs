namespace QuadaLio.Media;

public enum ScreenshotCaptureStatus
{
    Captured,
    Cancelled,
    Failed,
    Unsupported
}

/// <summary>
/// Outcome of a region screenshot: the captured file, or why there is none.
/// </summary>
public sealed record ScreenshotCaptureResult(ScreenshotCaptureStatus Status, string FilePath, string ErrorMessage);

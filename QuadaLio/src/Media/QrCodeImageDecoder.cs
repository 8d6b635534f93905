/*
 * Finds QR text in image bytes: DecodeAsync returns null for empty input, otherwise runs Decode on
 * the thread pool, which loads the image as RGBA32, copies its pixels and hands them to a ZXing
 * reader limited to QR codes.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;

namespace QuadaLio.Media;

/// <summary>
/// Finds a QR code in an image's bytes and returns its text, or null when the image holds none.
/// Decoding runs off the calling thread.
/// </summary>
public static class QrCodeImageDecoder
{
    public static Task<string?> DecodeAsync(byte[] imageBytes, CancellationToken cancellationToken = default)
    {
        if (imageBytes is null || imageBytes.Length == 0)
        {
            return Task.FromResult<string?>(null);
        }

        return Task.Run(() => Decode(imageBytes, cancellationToken), cancellationToken);
    }

    private static string? Decode(byte[] imageBytes, CancellationToken cancellationToken)
    {
        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(imageBytes);
        cancellationToken.ThrowIfCancellationRequested();
        // Four bytes per Rgba32 pixel, so a 100×50 image needs 20000 bytes.
        var pixels = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(pixels);
        // Cancellation is checked only between steps; the decode itself cannot be interrupted.
        cancellationToken.ThrowIfCancellationRequested();

        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                TryHarder = true,
                PossibleFormats = [BarcodeFormat.QR_CODE]
            }
        };
        var result = reader.Decode(pixels, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.RGBA32);
        // A decoded but blank text counts as no code.
        return string.IsNullOrWhiteSpace(result?.Text) ? null : result.Text;
    }
}

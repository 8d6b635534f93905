/*
 * Gets a video's duration and a JPEG preview frame through the Windows shell.
 * TryReadVideoDurationSeconds walks the late-bound Shell.Application object model from folder to
 * item to an extended property, then converts the value with ConvertShellDurationSeconds.
 * TryCreateVideoThumbnailAsync gets an HBITMAP from IShellItemImageFactory, copies its pixels out
 * with GDI in TryReadBitmapPixels and re-encodes them with ImageSharp into a temp file. Both
 * return 0 or null instead of throwing, and release the COM objects and handles they obtained in
 * finally blocks.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Reflection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace QuadaLio.Infrastructure.Media;

[SupportedOSPlatform("windows")]
internal static class WindowsShellMediaService
{
    /// <summary>
    /// Must equal the Guid on IShellItemImageFactory below, since that is the interface
    /// SHCreateItemFromParsingName is asked to return.
    /// </summary>
    private static readonly Guid ShellItemImageFactoryGuid = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");
    private const uint DibRgbColors = 0;
    private const uint BitmapCompressionRgb = 0;

    /// <summary>
    /// Returns whole seconds, or 0 on any failure, off Windows, or when the shell reports no
    /// duration.
    /// </summary>
    public static int TryReadVideoDurationSeconds(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        // Declared outside the try so the finally block can release whatever was created before a
        // failure.
        object? shell = null;
        object? folder = null;
        object? fileItem = null;
        try
        {
            // NameSpace takes the folder and ParseName the bare file name; a path with no
            // directory part returns 0.
            var folderPath = Path.GetDirectoryName(filePath);
            var fileName = Path.GetFileName(filePath);
            if (string.IsNullOrWhiteSpace(folderPath) || string.IsNullOrWhiteSpace(fileName))
            {
                return 0;
            }

            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return 0;
            }

            shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                return 0;
            }

            folder = shellType.InvokeMember(
                "NameSpace",
                BindingFlags.InvokeMethod,
                null,
                shell,
                [folderPath]);
            if (folder is null)
            {
                return 0;
            }

            fileItem = folder.GetType().InvokeMember(
                "ParseName",
                BindingFlags.InvokeMethod,
                null,
                folder,
                [fileName]);
            if (fileItem is null)
            {
                return 0;
            }

            var extendedValue = fileItem.GetType().InvokeMember(
                "ExtendedProperty",
                BindingFlags.InvokeMethod,
                null,
                fileItem,
                ["System.Media.Duration"]);
            // The property value is treated as 100-nanosecond ticks.
            return ConvertShellDurationSeconds(extendedValue);
        }
        catch
        {
            return 0;
        }
        finally
        {
            ReleaseComObject(fileItem);
            ReleaseComObject(folder);
            ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// On success returns the path of a new JPEG in the temp directory, which the caller then owns;
    /// any failure, including cancellation while saving, returns null.
    /// </summary>
    public static async Task<string?> TryCreateVideoThumbnailAsync(string filePath, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var unknown = IntPtr.Zero;
        var hBitmap = IntPtr.Zero;
        IShellItemImageFactory? factory = null;
        try
        {
            var iid = ShellItemImageFactoryGuid;
            var hr = SHCreateItemFromParsingName(filePath, IntPtr.Zero, ref iid, out unknown);
            if (hr != 0 || unknown == IntPtr.Zero)
            {
                return null;
            }

            // The pointer from SHCreateItemFromParsingName holds its own reference and the runtime
            // wrapper takes another, so both the wrapper and the raw pointer are released in
            // finally.
            factory = (IShellItemImageFactory)Marshal.GetObjectForIUnknown(unknown);
            // 720x405 is a 16:9 request box, passed to the shell together with the combined sizing
            // flags.
            hr = factory.GetImage(new NativeSize { Width = 720, Height = 405 }, ShellImageFlags.ResizeToFit | ShellImageFlags.BiggerSizeOk | ShellImageFlags.ScaleUp, out hBitmap);
            if (hr != 0 || hBitmap == IntPtr.Zero)
            {
                return null;
            }

            // Pixels come back top-down in BGRA byte order, which is what LoadPixelData<Bgra32>
            // expects.
            var pixels = TryReadBitmapPixels(hBitmap, out var width, out var height);
            if (pixels is null || width <= 0 || height <= 0)
            {
                return null;
            }

            // Example: for clip.mp4 the file is clip-<32 hex digits>.jpg, so repeated calls for
            // one video do not overwrite each other.
            var thumbnailPath = Path.Combine(Path.GetTempPath(), $"{Path.GetFileNameWithoutExtension(filePath)}-{Guid.NewGuid():N}.jpg");
            using var image = Image.LoadPixelData<Bgra32>(pixels, width, height);
            await image.SaveAsJpegAsync(
                thumbnailPath,
                new JpegEncoder { Quality = 88 },
                cancellationToken);
            return thumbnailPath;
        }
        catch
        {
            return null;
        }
        finally
        {
            // DeleteObject frees the HBITMAP the factory handed over; it is skipped when no bitmap
            // was produced.
            if (hBitmap != IntPtr.Zero)
            {
                DeleteObject(hBitmap);
            }
            ReleaseComObject(factory);
            if (unknown != IntPtr.Zero)
            {
                Marshal.Release(unknown);
            }
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        IntPtr bindContext,
        ref Guid riid,
        out IntPtr shellItem);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(IntPtr handle, int count, out NativeBitmap bitmap);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(
        IntPtr deviceContext,
        IntPtr bitmap,
        uint startScan,
        uint scanLines,
        [Out] byte[] bits,
        ref BitmapInfo bitmapInfo,
        uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    /// <summary>
    /// Declares only GetImage, the interface's sole method, so its vtable slot lines up;
    /// PreserveSig returns the HRESULT instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, ShellImageFlags flags, out IntPtr bitmap);
    }

    [Flags]
    private enum ShellImageFlags
    {
        ResizeToFit = 0x00000000,
        BiggerSizeOk = 0x00000001,
        ScaleUp = 0x00000100
    }

    /// <summary>
    /// Accepts unsigned values, positive signed values and numeric strings as ticks; anything else,
    /// zero or negative gives 0. Example: 905,000,000 ticks is 90.5 s, and Math.Round rounds to
    /// even, so the result is 90.
    /// </summary>
    private static int ConvertShellDurationSeconds(object? duration)
    {
        try
        {
            ulong ticks = 0;
            switch (duration)
            {
                case null:
                    return 0;
                case ulong value:
                    ticks = value;
                    break;
                case long value when value > 0:
                    ticks = (ulong)value;
                    break;
                case uint value:
                    ticks = value;
                    break;
                case int value when value > 0:
                    ticks = (ulong)value;
                    break;
                case string text when ulong.TryParse(text, out var parsed):
                    ticks = parsed;
                    break;
            }

            if (ticks == 0)
            {
                return 0;
            }

            var timeSpan = TimeSpan.FromTicks((long)Math.Min(ticks, (ulong)long.MaxValue));
            return Math.Max(0, (int)Math.Round(timeSpan.TotalSeconds));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Copies an HBITMAP into a new 32-bit BGRA buffer with rows top-down; on a later failure it
    /// returns null while width and height may still hold the bitmap size.
    /// </summary>
    private static byte[]? TryReadBitmapPixels(IntPtr hBitmap, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (GetObject(hBitmap, Marshal.SizeOf<NativeBitmap>(), out var nativeBitmap) == 0)
        {
            return null;
        }

        width = nativeBitmap.Width;
        // The BITMAP height is negative for top-down bitmaps, so only its magnitude is used.
        height = Math.Abs(nativeBitmap.Height);
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // Four bytes per pixel; checked makes an overflowing size throw, which the caller's catch
        // turns into null.
        var pixels = new byte[checked(width * height * 4)];
        // A negative Height requests top-down rows from GetDIBits, so row 0 is the top of the
        // image, and a partial copy is rejected below.
        var bitmapInfo = new BitmapInfo
        {
            Header = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                Height = -height,
                Planes = 1,
                BitCount = 32,
                Compression = BitmapCompressionRgb,
                SizeImage = (uint)pixels.Length
            }
        };

        // GetDIBits needs a device context; the screen DC is borrowed and given back in finally.
        var deviceContext = GetDC(IntPtr.Zero);
        if (deviceContext == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var scanLines = GetDIBits(
                deviceContext,
                hBitmap,
                0,
                (uint)height,
                pixels,
                ref bitmapInfo,
                DibRgbColors);
            return scanLines == height ? pixels : null;
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, deviceContext);
        }
    }

    /// <summary>
    /// Skips null and non-COM values and swallows errors so cleanup in finally blocks cannot throw.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        try
        {
            if (value is not null && Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Two ints in order, the layout of a Win32 SIZE passed by value to GetImage.
    /// </summary>
    private readonly struct NativeSize
    {
        public int Width { get; init; }

        public int Height { get; init; }
    }

    /// <summary>
    /// Only the header is declared because 32-bit BI_RGB output uses no color table.
    /// </summary>
    private struct BitmapInfo
    {
        public BitmapInfoHeader Header;
    }

    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    /// <summary>
    /// Mirrors the Win32 BITMAP filled by GetObject; only Width and Height are read.
    /// </summary>
    private struct NativeBitmap
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public IntPtr Bits;
    }
}

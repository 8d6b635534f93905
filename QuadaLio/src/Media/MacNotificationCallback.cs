/*
 * Wraps a managed delegate in an Objective-C block so that native code can call back into .NET,
 * and owns the heap copy of that block through a SafeHandle. Create writes a temporary stack-class
 * block literal whose capture slot holds a GCHandle to the delegate, then calls _Block_copy. The
 * copy helper gives the heap copy its own GCHandle, so the temporary literal and its handle can be
 * freed straight away. When native code invokes the block, the invoke trampolines read that handle
 * back and call the delegate. When the last reference is released, the dispose helper frees the
 * handle. Runtime metadata is built once, on first use, and only on macOS.
 */
using System;
using System.Runtime.InteropServices;

namespace QuadaLio.Media;

internal sealed class MacNotificationCallback : SafeHandle
{
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";
    /// <summary>
    /// These are the Blocks ABI flag bits for a descriptor that carries copy and dispose helpers
    /// and a type signature; without them _Block_copy would not call CopyCapture.
    /// </summary>
    private const int HasCopyDispose = 1 << 25;
    private const int HasSignature = 1 << 30;
    /// <summary>
    /// This is the byte offset of the capture slot, and it is used for every block because the heap
    /// copies keep the same layout as the literal.
    /// </summary>
    private static readonly int CaptureOffset = Marshal.OffsetOf<BlockLiteral>(nameof(BlockLiteral.Capture)).ToInt32();
    /// <summary>
    /// The delegates are held in static fields so that the native function pointers made from them
    /// stay valid for the life of the process; a collected delegate would leave native code calling
    /// freed thunks.
    /// </summary>
    private static readonly CopyDelegate CopyInvoker = CopyCapture;
    private static readonly DisposeDelegate DisposeInvoker = DisposeCapture;
    private static readonly SettingsDelegate SettingsInvoker = InvokeSettings;
    private static readonly AuthorizationDelegate AuthorizationInvoker = InvokeAuthorization;
    /// <summary>
    /// Lazy caches the exception thrown off macOS, so every later call to ForSettings or
    /// ForAuthorization rethrows it.
    /// </summary>
    private static readonly Lazy<RuntimeMetadata> Runtime = new(() => new RuntimeMetadata());

    private MacNotificationCallback()
        : base(IntPtr.Zero, true)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    internal static MacNotificationCallback ForSettings(Action<IntPtr> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return Create(callback, SettingsInvoker, Runtime.Value.SettingsDescriptor);
    }

    internal static MacNotificationCallback ForAuthorization(Action<bool, IntPtr> callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return Create(callback, AuthorizationInvoker, Runtime.Value.AuthorizationDescriptor);
    }

    /// <summary>
    /// On success the caller owns the returned handle; the temporary literal and the original
    /// GCHandle never outlive this method.
    /// </summary>
    private static MacNotificationCallback Create(Delegate callback, Delegate invoke, IntPtr descriptor)
    {
        MacNotificationCallback result = new();
        GCHandle captureHandle = default;
        IntPtr stackBlock = IntPtr.Zero;
        try
        {
            captureHandle = GCHandle.Alloc(callback);
            stackBlock = Marshal.AllocHGlobal(Marshal.SizeOf<BlockLiteral>());
            Marshal.StructureToPtr(new BlockLiteral
            {
                Isa = Runtime.Value.StackBlockClass,
                Flags = HasCopyDispose | HasSignature,
                Invoke = Marshal.GetFunctionPointerForDelegate(invoke),
                Descriptor = descriptor,
                Capture = GCHandle.ToIntPtr(captureHandle)
            }, stackBlock, false);

            // _Block_copy moves the stack-class literal to the heap and runs CopyCapture, which
            // gives the copy its own GCHandle in its capture slot.
            result.SetHandle(BlockCopy(stackBlock));
            // CopyCapture swallows its own failures and leaves the slot zero, so this check is the
            // only sign that the callback could never be reached.
            if (result.IsInvalid || Marshal.ReadIntPtr(result.handle, CaptureOffset) == IntPtr.Zero)
            {
                throw new InvalidOperationException("Unable to copy the notification callback block.");
            }

            return result;
        }
        catch
        {
            // Disposing releases any heap copy that was already made, which lets DisposeCapture
            // free that copy's handle.
            result.Dispose();
            throw;
        }
        finally
        {
            // This also runs on success, because the heap copy holds its own handle and no longer
            // needs the temporary literal.
            if (stackBlock != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(stackBlock);
            }

            if (captureHandle.IsAllocated)
            {
                captureHandle.Free();
            }
        }
    }

    protected override bool ReleaseHandle()
    {
        // This drops one reference; the Blocks runtime calls DisposeCapture only when the final
        // reference to the heap copy goes away.
        BlockRelease(handle);
        return true;
    }

    private static void CopyCapture(IntPtr destination, IntPtr source)
    {
        // The slot is cleared first, so that if allocation fails the destination holds no stale
        // pointer copied from the source, which Create detects and DisposeCapture skips.
        Marshal.WriteIntPtr(destination, CaptureOffset, IntPtr.Zero);
        try
        {
            Delegate? callback = GetCapture<Delegate>(source);
            if (callback is not null)
            {
                Marshal.WriteIntPtr(destination, CaptureOffset, GCHandle.ToIntPtr(GCHandle.Alloc(callback)));
            }
        }
        catch (Exception)
        {
        }
    }

    private static void DisposeCapture(IntPtr block)
    {
        try
        {
            IntPtr capture = Marshal.ReadIntPtr(block, CaptureOffset);
            // The slot is zeroed before the handle is freed, so a repeated dispose finds zero and
            // does not free the handle twice.
            Marshal.WriteIntPtr(block, CaptureOffset, IntPtr.Zero);
            if (capture != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(capture).Free();
            }
        }
        catch (Exception)
        {
        }
    }

    private static T? GetCapture<T>(IntPtr block) where T : class
    {
        IntPtr capture = Marshal.ReadIntPtr(block, CaptureOffset);
        // A delegate of a different type yields null through the as cast, and the trampolines then
        // do nothing.
        return capture == IntPtr.Zero ? null : GCHandle.FromIntPtr(capture).Target as T;
    }

    private static void InvokeSettings(IntPtr block, IntPtr settings)
    {
        try
        {
            GetCapture<Action<IntPtr>>(block)?.Invoke(settings);
        }
        catch (Exception)
        {
        }
    }

    private static void InvokeAuthorization(IntPtr block, byte granted, IntPtr error)
    {
        try
        {
            // The native boolean arrives as a byte, and any nonzero value counts as granted.
            GetCapture<Action<bool, IntPtr>>(block)?.Invoke(granted != 0, error);
        }
        catch (Exception)
        {
        }
    }

    private sealed class RuntimeMetadata
    {
        internal readonly IntPtr StackBlockClass;
        internal readonly IntPtr SettingsDescriptor;
        internal readonly IntPtr AuthorizationDescriptor;

        internal RuntimeMetadata()
        {
            if (!OperatingSystem.IsMacOS())
            {
                throw new PlatformNotSupportedException("Notification blocks require macOS.");
            }

            // The exported class pointer becomes the Isa of each temporary literal and marks it as
            // a stack block, so that _Block_copy copies it rather than retaining it.
            StackBlockClass = NativeLibrary.GetExport(NativeLibrary.Load(LibSystem), "_NSConcreteStackBlock");
            SettingsDescriptor = CreateDescriptor("v16@?0@8");
            // Objective-C encodes BOOL as B on Arm64 and as a signed char c on x64, so the
            // authorization signature must match the running architecture.
            AuthorizationDescriptor = CreateDescriptor(RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "v24@?0B8@16" : "v24@?0c8@16");
        }

        /// <summary>
        /// Each descriptor and its signature string are allocated once through the Lazy and kept
        /// for the life of the process, because every block created points at them.
        /// </summary>
        private static IntPtr CreateDescriptor(string signature)
        {
            IntPtr descriptor = Marshal.AllocHGlobal(Marshal.SizeOf<BlockDescriptor>());
            Marshal.StructureToPtr(new BlockDescriptor
            {
                Size = (nuint)Marshal.SizeOf<BlockLiteral>(),
                Copy = Marshal.GetFunctionPointerForDelegate(CopyInvoker),
                Dispose = Marshal.GetFunctionPointerForDelegate(DisposeInvoker),
                Signature = Marshal.StringToHGlobalAnsi(signature)
            }, descriptor, false);
            return descriptor;
        }
    }

    /// <summary>
    /// Reserved stays zero, which puts Size, the helpers and the signature at the offsets the
    /// Blocks ABI expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlockDescriptor
    {
        public nuint Reserved;
        public nuint Size;
        public IntPtr Copy;
        public IntPtr Dispose;
        public IntPtr Signature;
    }

    /// <summary>
    /// The field order must follow the Blocks ABI: isa, flags, reserved, invoke, descriptor, then
    /// the captured variable; CaptureOffset depends on this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlockLiteral
    {
        public IntPtr Isa;
        public int Flags;
        public int Reserved;
        public IntPtr Invoke;
        public IntPtr Descriptor;
        public IntPtr Capture;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CopyDelegate(IntPtr destination, IntPtr source);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DisposeDelegate(IntPtr block);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SettingsDelegate(IntPtr block, IntPtr settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AuthorizationDelegate(IntPtr block, byte granted, IntPtr error);

    [DllImport(LibSystem, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_Block_copy")]
    private static extern IntPtr BlockCopy(IntPtr block);

    [DllImport(LibSystem, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_Block_release")]
    private static extern void BlockRelease(IntPtr block);
}

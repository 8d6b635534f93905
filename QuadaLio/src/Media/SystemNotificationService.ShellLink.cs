using System.Runtime.InteropServices;

namespace QuadaLio.Media;

internal static partial class SystemNotificationService
{
    private static partial class WindowsNotificationBridge
    {
        /// <summary>
        /// The shell's ShellLink COM class (CLSID_ShellLink); an instance gives the IShellLinkW,
        /// IPropertyStore and IPersistFile used to write the Start menu shortcut.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        [ClassInterface(ClassInterfaceType.None)]
        private class CShellLink
        {
        }
    }
}

/*
 * Lists the broad groups a file can be sorted into. A second set of names reuses the same values
 * under other labels.
 */
namespace QuadaLio.Shared;

public enum FileCategory
{
    /// <summary>
    /// Unknown is zero, so a default or uninitialised FileCategory is Unknown.
    /// </summary>
    Unknown,
    OfficeDocument,
    Ebook,
    PlainText,
    RasterImage,
    VectorImage,
    CameraRaw,
    IconCursor,
    Video,
    Audio,
    Subtitle,
    Archive,
    DiskImage,
    WindowsProgram,
    UnixProgram,
    MobilePackage,
    Java,
    SourceCode,
    WebFile,
    Configuration,
    TabularData,
    LogTemporary,
    Database,
    Font,
    Model3D,
    Cad,
    SystemLibrary,
    Firmware,
    Certificate,
    /// <summary>
    /// Other is 29. Adding a member before it renumbers every later value and every alias that
    /// points to one.
    /// </summary>
    Other,

    // Names the program's views use for the same categories.
    Document = OfficeDocument,
    /// <summary>
    /// Each alias has the same number as its target, so both names compare equal. ToString may
    /// print either name for such a value.
    /// </summary>
    Text = PlainText,
    Image = RasterImage,
    Vector = VectorImage,
    RawImage = CameraRaw,
    Icon = IconCursor,
    Automation = UnixProgram,
    JavaMobileProgram = MobilePackage,
    Development = SourceCode,
    Web = WebFile,
    Table = TabularData,
    DeveloperLog = LogTemporary,
    CadEngineering = Cad,
    Library = SystemLibrary
}

/*
 * Declares the native entry points of the core library as static externs that all use the Cdecl
 * convention and report an int status code that can be compared with the constants below. Most
 * queries hand back data through an out pointer plus a uint size rather than a managed return
 * value. Images are addressed by an int id, and files inside an image by an int index.
 */
using System.Runtime.InteropServices;

namespace FexViewer;

/// <summary>
/// P/Invoke bindings for FEX.Core.dll.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Every import below names this one library, so renaming the DLL only needs this constant
    /// changed.
    /// </summary>
    private const string DllName = "FEX.Core.dll";
    /// <summary>
    /// Combining the two flags with bitwise OR limits the loader to the application's own directory
    /// and System32. Each import applies this through DefaultDllImportSearchPaths.
    /// </summary>
    private const DllImportSearchPath SearchPaths = DllImportSearchPath.ApplicationDirectory | DllImportSearchPath.System32;

    // --- Error codes ---

    public const int RESULT_OK = 0;
    /// <summary>
    /// Zero means success and every failure is negative. Callers compare a method's int return with
    /// these values before trusting its out parameters.
    /// </summary>
    public const int RESULT_ERROR = -1;
    public const int RESULT_IMAGENOTSUPPORTED = -4;
    public const int RESULT_IMAGEIDNOTFOUND = -5;
    public const int RESULT_COULDNOTOPENIMAGE = -6;
    public const int RESULT_FILEINDEXNOTFOUND = -7;
    public const int RESULT_FILENOSIZE = -8;
    public const int RESULT_INVALIDKEY = -20;
    public const int RESULT_INVALID_UTF8 = -21;
    public const int RESULT_PATH_TRAVERSAL = -22;
    public const int RESULT_INVALID_HANDLE = -30;
    public const int RESULT_PASSWORD_REQUIRED = -31;
    public const int RESULT_PASSWORD_INCORRECT = -32;
    public const int RESULT_ADMIN_REQUIRED = -33;

    // --- Library initialization ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "InitLibrary")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int InitLibrary([MarshalAs(UnmanagedType.LPStr)] string licenseKey);

    /// <summary>
    /// The result arrives as an unmanaged pointer plus a byte count rather than a managed string.
    /// The caller must turn that memory into text itself.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetVersionAsJSON")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int GetVersionAsJSON(out IntPtr buffer, out uint bufferSize);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetLicenseInfoAsJSON")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int GetLicenseInfoAsJSON(out IntPtr buffer, out uint bufferSize);

    // --- Image methods ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "GetImageInfoByFilenameAsJSON")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int GetImageInfoByFilenameAsJSON([MarshalAs(UnmanagedType.LPStr)] string filename, out IntPtr buffer, out uint bufferSize);

    /// <summary>
    /// The image is looked up by its int id instead of by file name, so CharSet.Ansi has no string
    /// here to act on.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "GetImageInfoByIdAsJSON")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int GetImageInfoByIdAsJSON(int imageId, out IntPtr buffer, out uint bufferSize);

    // --- TFEX file methods ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "OpenImage")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int OpenImage([MarshalAs(UnmanagedType.LPStr)] string filename, [MarshalAs(UnmanagedType.LPStr)] string optionsString, nint callback, nint userData);

    // --- Physical device methods ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "OpenPhysical")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int OpenPhysical([MarshalAs(UnmanagedType.LPStr)] string devicePath, [MarshalAs(UnmanagedType.LPStr)] string optionsString, nint callback, nint userData);

    /// <summary>
    /// Uses the same pointer and size pair as the JSON queries above.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "EnumeratePhysicalDevices_V2")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int EnumeratePhysicalDevices_V2(out IntPtr buffer, out uint bufferSize);

    // --- Unified image lifecycle ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CloseImage")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int CloseImage(int imageId);

    // --- File system access ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ReadFileSystem")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int ReadFileSystem(int imageId, out uint fileCount);

    /// <summary>
    /// Returns the file count together with a pointer to the record array and its size. The caller
    /// reads the records from that unmanaged memory.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetFileSystemRecords_V2")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int GetFileSystemRecords_V2(int imageId, out uint fileCount, out IntPtr records, out uint recordArraySize);

    /// <summary>
    /// Takes a bare pointer, matching the IntPtr type of the out buffers declared in this class.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "FreeAllocatedBuffer")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int FreeAllocatedBuffer(IntPtr buffer);

    // --- File data access ---

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetFileSize")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int GetFileSize(int imageId, int fileIndex, out ulong fileSize);

    /// <summary>
    /// The caller supplies the destination memory, which must hold at least bufferSize bytes. The
    /// 64-bit offset allows positions past 4 GB, but the int bufferSize caps a single read at
    /// int.MaxValue bytes. bytesRead reports how many bytes were actually written.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ReadFileData")]
    [DefaultDllImportSearchPaths(SearchPaths)]
    public static extern int ReadFileData(int imageId, int fileIndex, long offset, IntPtr buffer, int bufferSize, out int bytesRead);
}

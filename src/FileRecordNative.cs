using System.Runtime.InteropServices;

namespace FexViewer;

/// <summary>
/// Native file record layout, packed with Pack=1.
/// Field order and types must mirror the native header exactly.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FileRecordNative
{
    /// <summary>
    /// The nint fields hold native pointers, so the struct's size depends on the process bitness.
    /// With Pack=1 there is no padding between fields.
    /// </summary>
    public nint filename;
    public int fileBatesId;
    public int parentBatesId;
    public int parentIndex;
    public nint children;
    public long logicalSize;
    public long physicalSize;
    public ulong status;
    public long createdDate;
    public long modifiedDate;
    public long accessedDate;
}

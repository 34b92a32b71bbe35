namespace FexViewer.Models;

/// <summary>
/// One file system entry of an image, copied out of a FileRecordNative.
/// </summary>
internal sealed class FileRecord
{
    public string FileName { get; init; } = string.Empty;
    public int FileBatesId { get; init; }
    public int ParentBatesId { get; init; }
    /// <summary>
    /// The parent's position in the list, -1 for a top record.
    /// </summary>
    public int ParentIndex { get; init; } = -1;
    public long LogicalSize { get; init; }
    public long PhysicalSize { get; init; }
    public ulong Status { get; init; }
    public DateTime? CreatedDate { get; init; }
    public DateTime? ModifiedDate { get; init; }
    public DateTime? AccessedDate { get; init; }

    public bool IsDeleted => (Status & StatusFlags.FILESTATUS_DELETED) != 0;
    public bool IsFolder => (Status & StatusFlags.FILESTATUS_FOLDER) != 0;

    /// <summary>
    /// Dates are Windows FILETIMEs in UTC; 0 means unknown and becomes null.
    /// </summary>
    internal static FileRecord FromNative(in FileRecordNative n) => new()
    {
        FileName = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(n.filename) ?? string.Empty,
        FileBatesId = n.fileBatesId,
        ParentBatesId = n.parentBatesId,
        ParentIndex = n.parentIndex,
        LogicalSize = n.logicalSize,
        PhysicalSize = n.physicalSize,
        Status = n.status,
        CreatedDate = FromFileTime(n.createdDate),
        ModifiedDate = FromFileTime(n.modifiedDate),
        AccessedDate = FromFileTime(n.accessedDate),
    };

    private static DateTime? FromFileTime(long fileTime)
        => fileTime == 0 ? null : DateTime.FromFileTimeUtc(fileTime);
}

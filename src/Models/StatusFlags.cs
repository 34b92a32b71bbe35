/*
 * Names the bits of a record's Status value and turns a status into lists of labels. Decode walks
 * every named bit in ascending order, and DecodeJoined joins that list. DecodeInteresting uses a
 * smaller table in its own order. Bits without a label are ignored by all three.
 */
namespace FexViewer.Models;

/// <summary>
/// Bit-flag constants used to decode FileRecord.Status into human-readable flag lists.
/// </summary>
public static class StatusFlags
{
    /// <summary>
    /// Each value is a single bit, so any mix of them can be tested with a bitwise AND.
    /// </summary>
    public const ulong FILESTATUS_ALLOCATED        = 0x0000_0001;
    public const ulong FILESTATUS_DELETED          = 0x0000_0002;
    public const ulong FILESTATUS_FOLDER           = 0x0000_0004;
    public const ulong FILESTATUS_LOSTFILE         = 0x0000_0008;
    public const ulong FILESTATUS_CONTAINER        = 0x0000_0010;
    public const ulong FILESTATUS_FILE             = 0x0000_0020;
    public const ulong FILESTATUS_GDASSIGNED       = 0x0000_0040;
    public const ulong FILESTATUS_MOVED            = 0x0000_0080;
    public const ulong FILESTATUS_CORRUPT          = 0x0000_0100;
    public const ulong FILESTATUS_FORENSIC         = 0x0000_0200;
    public const ulong FILESTATUS_SYMLINK          = 0x0000_0400;
    public const ulong FILESTATUS_FRAGMENTED       = 0x0000_4000;
    public const ulong FILESTATUS_SYSTEM           = 0x0000_8000;
    public const ulong FILESTATUS_DEVICE           = 0x0002_0000;
    public const ulong FILESTATUS_PARTITION        = 0x0008_0000;
    public const ulong FILESTATUS_FREESPACE        = 0x0010_0000;
    public const ulong FILESTATUS_ENCRYPTED        = 0x2000_0000;
    /// <summary>
    /// This equals 0x1A8000. The extract command drops any record with one of these bits set.
    /// </summary>
    public const ulong NON_USER_FILE_MASK = FILESTATUS_SYSTEM
                                          | FILESTATUS_DEVICE
                                          | FILESTATUS_PARTITION
                                          | FILESTATUS_FREESPACE;

    /// <summary>
    /// Kept in ascending bit order, which is the order in which Decode reports names. A bit missing
    /// from the table, such as 0x0800, adds nothing.
    /// </summary>
    private static readonly (ulong Bit, string Name)[] BitLabels =
    [
        (FILESTATUS_ALLOCATED,     "Allocated"),
        (FILESTATUS_DELETED,       "Deleted"),
        (FILESTATUS_FOLDER,        "Folder"),
        (FILESTATUS_LOSTFILE,      "LostFile"),
        (FILESTATUS_CONTAINER,     "Container"),
        (FILESTATUS_FILE,          "File"),
        (FILESTATUS_GDASSIGNED,    "GDAssigned"),
        (FILESTATUS_MOVED,         "Moved"),
        (FILESTATUS_CORRUPT,       "Corrupt"),
        (FILESTATUS_FORENSIC,      "Forensic"),
        (FILESTATUS_SYMLINK,       "Symlink"),
        (FILESTATUS_FRAGMENTED,    "Fragmented"),
        (FILESTATUS_SYSTEM,        "System"),
        (FILESTATUS_DEVICE,        "Device"),
        (FILESTATUS_PARTITION,     "Partition"),
        (FILESTATUS_FREESPACE,     "FreeSpace"),
        (FILESTATUS_ENCRYPTED,     "Encrypted"),
    ];

    /// <summary>
    /// The deleted, folder, file, system, encrypted, freespace,
    /// symlink, corrupt flags with their human readable labels.
    /// </summary>
    private static readonly (ulong Bit, string Name)[] InterestingBitLabels =
    [
        (FILESTATUS_DELETED,       "Deleted"),
        (FILESTATUS_FOLDER,        "Folder"),
        (FILESTATUS_FILE,          "File"),
        (FILESTATUS_SYSTEM,        "System"),
        (FILESTATUS_ENCRYPTED,     "Encrypted"),
        (FILESTATUS_FREESPACE,     "FreeSpace"),
        (FILESTATUS_SYMLINK,       "Symlink"),
        (FILESTATUS_CORRUPT,       "Corrupt"),
    ];

    /// <summary>
    /// Returns an empty list for status 0. Example: 0x23 (0x01|0x02|0x20) decodes to
    /// Allocated, Deleted, File.
    /// </summary>
    public static IReadOnlyList<string> Decode(ulong status)
    {
        var list = new List<string>();

        foreach (var (bit, name) in BitLabels)
        {
            if ((status & bit) != 0) list.Add(name);
        }
        return list;
    }

    /// <summary>
    /// The default separator is a comma, and the list command's CSV passes '|'. Status 0 gives an
    /// empty string.
    /// </summary>
    public static string DecodeJoined(ulong status, string separator = ",")
        => string.Join(separator, Decode(status));

    /// <summary>
    /// Allocated and other unlisted flags are left out, and names follow the table's order rather
    /// than bit order. For 0x8106, this gives "Deleted,Folder,System,Corrupt", while Decode gives
    /// Deleted, Folder, Corrupt, System.
    /// </summary>
    public static string DecodeInteresting(ulong status, string separator = ",")
    {
        var list = new List<string>();

        foreach (var (bit, name) in InterestingBitLabels)
        {
            if ((status & bit) != 0) list.Add(name);
        }
        return string.Join(separator, list);
    }

}

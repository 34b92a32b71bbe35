using System.Runtime.InteropServices;
using FexViewer.Models;

namespace FexViewer;

/// <summary>
/// The commands' way into FEX.Core.dll: wraps NativeMethods, copies what the SDK hands out and frees it,
/// and throws FexCoreException with the result code on any negative result.
/// </summary>
internal static class FexApi
{
    /// <summary>
    /// passwordsJson is CommonOpen's {"passwords":[...]} or null.
    /// </summary>
    public static int OpenImageWithOptions(string imagePath, string? passwordsJson)
        => Check(NativeMethods.OpenImage(imagePath, passwordsJson!, 0, 0), nameof(NativeMethods.OpenImage));

    public static void CloseImage(int imageId)
        => Check(NativeMethods.CloseImage(imageId), nameof(NativeMethods.CloseImage));

    public static List<FileRecord> GetFileList(int imageId)
    {
        // Records are asked for only after ReadFileSystem has succeeded on this image.
        Check(NativeMethods.ReadFileSystem(imageId, out _), nameof(NativeMethods.ReadFileSystem));
        Check(NativeMethods.GetFileSystemRecords_V2(imageId, out uint count, out IntPtr records, out _),
            nameof(NativeMethods.GetFileSystemRecords_V2));
        try
        {
            // The records form one array, and record i starts i * recordSize bytes past the
            // pointer. For example, i = 2 with a 64-byte record is offset 128.
            int recordSize = Marshal.SizeOf<FileRecordNative>();
            var list = new List<FileRecord>((int)count);
            // FromNative copies the file name into a managed string, so the returned list stays
            // valid after the buffer is freed below.
            for (int i = 0; i < count; i++)
                list.Add(FileRecord.FromNative(Marshal.PtrToStructure<FileRecordNative>(records + i * recordSize)));
            return list;
        }
        finally
        {
            // Once the records have been handed out, they are freed here even if copying one of
            // them throws.
            NativeMethods.FreeAllocatedBuffer(records);
        }
    }

    public static ulong GetFileSize(int imageId, int fileIndex)
    {
        Check(NativeMethods.GetFileSize(imageId, fileIndex, out ulong size), nameof(NativeMethods.GetFileSize));
        return size;
    }

    /// <summary>
    /// Reads up to count bytes at offset into buffer[bufferOffset..]; returns the bytes read, 0 at the end.
    /// </summary>
    public static int ReadFileDataChunked(int imageId, int fileIndex, long offset, byte[] buffer, int bufferOffset, int count)
    {
        // Refuses reads that would run past the buffer. With 4096 bytes and bufferOffset 1000,
        // count may be at most 3096.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, buffer.Length - bufferOffset);
        // Pinned so the GC cannot move the buffer while the native side writes into it.
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            Check(NativeMethods.ReadFileData(imageId, fileIndex, offset, handle.AddrOfPinnedObject() + bufferOffset, count, out int bytesRead),
                nameof(NativeMethods.ReadFileData));
            return bytesRead;
        }
        finally
        {
            handle.Free();
        }
    }

    public static ImageMetadata GetImageMetadata(string imagePath, string? passwordsJson)
        => System.Text.Json.JsonSerializer.Deserialize<ImageMetadata>(GetImageInfoRaw(imagePath, passwordsJson))
           ?? throw new FexCoreException("GetImageInfoByIdAsJSON returned no metadata", NativeMethods.RESULT_ERROR);

    /// <summary>
    /// The SDK's info JSON for the image, as it came.
    /// </summary>
    public static string GetImageInfoRaw(string imagePath, string? passwordsJson)
    {
        // The image is open only for this call, and the finally closes it even when reading the
        // info throws.
        int imageId = OpenImageWithOptions(imagePath, passwordsJson);
        try
        {
            Check(NativeMethods.GetImageInfoByIdAsJSON(imageId, out IntPtr buffer, out uint size),
                nameof(NativeMethods.GetImageInfoByIdAsJSON));
            try
            {
                // PtrToStringUTF8 takes an int length, so a larger size is refused before the
                // cast.
                if (size > int.MaxValue)
                    throw new FexCoreException($"GetImageInfoByIdAsJSON returned {size} bytes", NativeMethods.RESULT_ERROR);
                return Marshal.PtrToStringUTF8(buffer, (int)size);
            }
            finally
            {
                NativeMethods.FreeAllocatedBuffer(buffer);
            }
        }
        finally
        {
            CloseImage(imageId);
        }
    }

    /// <summary>
    /// Zero and positive results pass through unchanged, which is how OpenImageWithOptions returns
    /// the image id.
    /// </summary>
    private static int Check(int result, string call)
    {
        if (result < 0) throw new FexCoreException($"{call} failed with code {result}", result);
        return result;
    }
}

using FexViewer.Models;

namespace FexViewer;

internal static class PathBuilder
{
    /// <summary>
    /// Each record's full path "/a/b/c" from its ParentIndex chain; a top record (ParentIndex -1) is "/name".
    /// </summary>
    public static string[] BuildFullPaths(IReadOnlyList<FileRecord> records)
    {
        var paths = new string?[records.Count];
        for (int i = 0; i < records.Count; i++) Build(i);
        return paths!;

        string Build(int i)
        {
            if (paths[i] is { } known) return known;
            int parent = records[i].ParentIndex;
            string parentPath = parent >= 0 && parent < records.Count ? Build(parent) : string.Empty;
            return paths[i] = parentPath + "/" + records[i].FileName;
        }
    }
}

/*
 * Copies the entries of an image that lie at or under one path into a folder on disk. Run opens
 * the image and matches records by their built full paths against the normalised target. It then
 * works in three passes: it creates folders shortest path first, streams each file out through
 * ExtractFile, and finally sets folder times deepest first. Relativise and SanitiseRelative map
 * each image path to a location under the output folder. Once opened, the image is closed by the
 * finally block on every exit.
 */
using FexViewer.Models;

namespace FexViewer.Commands;

/// <summary>
/// Options for one extract run. DryRun only prints the planned mapping and creates nothing.
/// SkipDeleted drops records flagged as deleted from the match set.
/// </summary>
internal sealed class ExtractCommandArgs
{
    public required string ImageArg { get; init; }
    public string? PasswordsFile { get; init; }
    public required string TargetPath { get; init; }
    public required string OutputDir { get; init; }
    public bool SkipDeleted { get; init; }
    public bool DryRun { get; init; }
}

internal static class ExtractCommand
{
    private const int CHUNK_SIZE = 1 << 20; // 1 MiB

    public static int Run(ExtractCommandArgs args)
    {
        if (string.IsNullOrWhiteSpace(args.TargetPath)) throw new ArgumentException("--path is required for extract", nameof(args));
        if (string.IsNullOrWhiteSpace(args.OutputDir)) throw new ArgumentException("--out is required for extract", nameof(args));

        // Normalise the requested path: always start with '/', never end with one (except root).
        string target = NormalizePath(args.TargetPath);
        string outDir = Path.GetFullPath(args.OutputDir);

        // The image id is the handle for every SDK call below, and it must reach CloseImage in the
        // finally block.
        var (imagePath, passwordsJson) = CommonOpen.Resolve(args.ImageArg, args.PasswordsFile);
        int imageId = FexApi.OpenImageWithOptions(imagePath, passwordsJson);

        try
        {
            var records = FexApi.GetFileList(imageId);
            string[] paths = PathBuilder.BuildFullPaths(records);

            // We collect all entries under target, including:
            //   - the target itself (if it matches a record exactly)
            //   - every descendant whose full path begins with target + "/"
            var matchedIndices = new List<int>();
            // target never ends in '/' except for the root, so prefix is target plus '/'. For
            // example, "/Users/a" matches "/Users/a" and "/Users/a/x" but not "/Users/ab".
            string prefix = target.EndsWith('/') ? target : target + "/";

            for (int i = 0; i < records.Count; i++)
            {
                string fp = paths[i];
                bool isSelf = string.Equals(fp, target, StringComparison.Ordinal);
                bool isUnder = fp.StartsWith(prefix, StringComparison.Ordinal);
                bool isRootTarget = target == "/"; // matches all entries
                if (!isSelf && !isUnder && !isRootTarget) continue;
                // This test runs after the path test, so even a root target never extracts such
                // records. A target that matches only such records ends in the no-match branch.
                if ((records[i].Status & StatusFlags.NON_USER_FILE_MASK) != 0) continue; // skip system / device / partition / free space
                if (args.SkipDeleted && records[i].IsDeleted) continue;
                matchedIndices.Add(i);
            }

            // An empty match set prints suggestions and exits with code 1. The image is still
            // closed by the finally block.
            if (matchedIndices.Count == 0)
            {
                Console.Error.WriteLine($"No matching entries for path '{target}'.");
                SuggestPaths(paths, target);
                return 1;
            }

            if (!args.DryRun) Directory.CreateDirectory(outDir);

            int fileCount = 0, skipCount = 0;
            long totalBytes = 0;

            // Pass 1: create directories (so file open doesn't need to mkdir per file).
            var folderIndices = matchedIndices
                .Where(i => records[i].IsFolder)
                .OrderBy(i => paths[i].Length)
                .ToList();
            var fileIndices = matchedIndices
                .Where(i => !records[i].IsFolder)
                .ToList();

            // Ordering by length puts every parent before its descendants, because a descendant's
            // path is the parent's path plus '/' and more.
            foreach (int i in folderIndices)
            {
                // For the target folder, Relativise would return its own basename and create an
                // extra empty folder. Its descendants map straight under outDir instead.
                if (string.Equals(paths[i], target, StringComparison.Ordinal)) continue; // skip the target folder itself
                string rel = Relativise(paths[i], target);
                string outPath = Path.Combine(outDir, SanitiseRelative(rel));
                if (args.DryRun) Console.WriteLine($"[DIR ] {paths[i]} -> {outPath}");
                else Directory.CreateDirectory(outPath);
            }

            // Pass 2: extract files.
            foreach (int i in fileIndices)
            {
                var rec = records[i];
                // When the target itself is a file, Relativise returns its basename, so
                // "/docs/a.txt" goes to outDir/a.txt.
                string rel = Relativise(paths[i], target);
                string outPath = Path.Combine(outDir, SanitiseRelative(rel));

                if (args.DryRun)
                {
                    Console.WriteLine($"[FILE] {paths[i]} ({rec.LogicalSize:N0} bytes) -> {outPath}");
                    continue;
                }

                try
                {
                    string? parent = Path.GetDirectoryName(outPath);
                    // The parent is created here too, since it may be missing from pass 1, for
                    // example when its folder record was skipped.
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

                    long written = ExtractFile(imageId, i, rec, outPath);
                    totalBytes += written;
                    fileCount++;
                }
                catch (Exception ex) when (ex is FexCoreException or IOException)
                {
                    // Only SDK and I/O failures count as skips, and the loop moves on. Any other
                    // exception ends the run, and the image is still closed.
                    Console.Error.WriteLine($"[SKIP] {paths[i]}: {ex.Message}");
                    skipCount++;
                }
            }

            // Pass 3: apply folder timestamps last (after all writes inside go through).
            if (!args.DryRun)
            {
                // Longest paths go first, so each folder gets its times only after all of its
                // subfolders have theirs.
                foreach (int i in folderIndices.OrderByDescending(i => paths[i].Length))
                {
                    if (string.Equals(paths[i], target, StringComparison.Ordinal)) continue;
                    string rel = Relativise(paths[i], target);
                    string outPath = Path.Combine(outDir, SanitiseRelative(rel));
                    ApplyFolderTimestamps(records[i], outPath);
                }
            }

            Console.WriteLine();
            Console.WriteLine(args.DryRun
                ? $"Dry run: {fileIndices.Count} files, {folderIndices.Count} folders matched."
                : $"Extracted {fileCount} files ({totalBytes:N0} bytes), skipped {skipCount}, {folderIndices.Count} folders.");
            return 0;
        }
        finally
        {
            FexApi.CloseImage(imageId);
        }
    }

    /// <summary>
    /// Shows up to ten distinct paths that contain '/' plus the target's last segment, ignoring
    /// case, so "/Docs/Report" suggests "/x/report.pdf". When nothing matches, or the segment is
    /// empty as it is for "/", it lists up to ten paths with at most two slashes, such as "/a" and
    /// "/a/b".
    /// </summary>
    private static void SuggestPaths(string[] allPaths, string targetPath)
    {
        // Suggest the few paths that contain the last segment of target.
        string lastSegment = targetPath.TrimEnd('/').Split('/').LastOrDefault() ?? string.Empty;
        IEnumerable<string> hits = Array.Empty<string>();
        if (!string.IsNullOrEmpty(lastSegment))
        {
            hits = allPaths
                .Where(p => p.Contains("/" + lastSegment, StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .Take(10)
                .ToArray();
        }

        if (hits.Any())
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine("Did you mean one of these?");
            foreach (var h in hits) Console.Error.WriteLine($"  {h}");
        }
        else
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine("Available top-level entries:");
            foreach (var p in allPaths.Where(p => p.Count(c => c == '/') <= 2).Distinct().Take(10))
                Console.Error.WriteLine($"  {p}");
        }
        Console.Error.WriteLine();
        Console.Error.WriteLine("Tip: run `FexViewer list --image <...>` to see all paths.");
    }

    /// <summary>
    /// Reads until the SDK's GetFileSize is reached or a read returns nothing, then returns the
    /// number of bytes kept.
    /// </summary>
    private static long ExtractFile(int imageId, int fileIndex, FileRecord record, string outPath)
    {
        // Use LogicalSize as the source of truth for the final output size; a record
        // with neither a logical nor a physical size becomes an empty file.
        long logical = record.LogicalSize;
        if (logical <= 0 && record.PhysicalSize <= 0)
        {
            File.Create(outPath).Dispose();
            ApplyFileTimestamps(record, outPath);
            return 0;
        }

        ulong actualSize = FexApi.GetFileSize(imageId, fileIndex);
        long written = 0;
        var buf = new byte[CHUNK_SIZE];
        using (var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            long remaining = (long)actualSize;
            long offset = 0;
            while (offset < remaining)
            {
                // want never exceeds the buffer. A 2.5 MiB file is read as 1 MiB, 1 MiB, then 0.5
                // MiB.
                int want = (int)Math.Min(CHUNK_SIZE, remaining - offset);
                int read = FexApi.ReadFileDataChunked(imageId, fileIndex, offset, buf, 0, want);
                // A read of zero or less stops the loop, so the output can be shorter than the
                // size the SDK reported.
                if (read <= 0) break;
                fs.Write(buf, 0, read);
                offset += read;
                written += read;
            }
        }

        // If the SDK reported a larger actual size than the metadata says the file is,
        // truncate to the logical size to match the original.
        if (logical >= 0 && logical < written)
        {
            // Example: with LogicalSize 1000 and 4096 bytes written, the file is cut to 1000 bytes
            // and 1000 is returned. A negative LogicalSize keeps every byte.
            using var fs = new FileStream(outPath, FileMode.Open, FileAccess.Write);
            fs.SetLength(logical);
            written = logical;
        }

        // Timestamps are set last because writing or SetLength would move the last-write time
        // again.
        ApplyFileTimestamps(record, outPath);
        return written;
    }

    /// <summary>
    /// Each date is optional and set on its own. All three share one try, so an error on one skips
    /// the ones after it without failing the file.
    /// </summary>
    private static void ApplyFileTimestamps(FileRecord r, string path)
    {
        try
        {
            if (r.CreatedDate is { } c) File.SetCreationTimeUtc(path, c);
            if (r.ModifiedDate is { } m) File.SetLastWriteTimeUtc(path, m);
            if (r.AccessedDate is { } a) File.SetLastAccessTimeUtc(path, a);
        }
        catch (IOException) { /* read-only or read-only target dir — timestamps are best-effort */ }
        catch (UnauthorizedAccessException) { }
    }

    private static void ApplyFolderTimestamps(FileRecord r, string path)
    {
        // If the folder does not exist, nothing is set. Errors while setting times are ignored, as
        // they are for files.
        if (!Directory.Exists(path)) return;
        try
        {
            if (r.CreatedDate is { } c) Directory.SetCreationTimeUtc(path, c);
            if (r.ModifiedDate is { } m) Directory.SetLastWriteTimeUtc(path, m);
            if (r.AccessedDate is { } a) Directory.SetLastAccessTimeUtc(path, a);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Examples: "\Users\a\" gives "/Users/a", "docs" gives "/docs", and "/" gives "/" because
    /// trimming leaves an empty string.
    /// </summary>
    private static string NormalizePath(string p)
    {
        // Accept both Windows- and forward-slash input; normalise to leading '/'.
        string n = p.Replace('\\', '/').TrimEnd('/');
        if (string.IsNullOrEmpty(n)) return "/";
        if (!n.StartsWith('/')) n = "/" + n;
        return n;
    }

    /// <summary>
    /// Example: with target "/a", the path "/a/b/c" gives "b/c". The last return handles paths
    /// outside the target.
    /// </summary>
    private static string Relativise(string fullPath, string targetPath)
    {
        // Return the full image path relative to target (no leading slash) unless
        // the file is directly the target — in that case just the basename.
        if (targetPath == "/") return fullPath.TrimStart('/');
        if (string.Equals(fullPath, targetPath, StringComparison.Ordinal))
            return Path.GetFileName(targetPath.TrimEnd('/'));
        string prefix = targetPath.EndsWith('/') ? targetPath : targetPath + "/";
        if (fullPath.StartsWith(prefix, StringComparison.Ordinal))
            return fullPath.Substring(prefix.Length);
        return fullPath.TrimStart('/');
    }

    private static readonly char[] InvalidChars = new[] { '<', '>', ':', '"', '|', '?', '*' };

    /// <summary>
    /// Components "." and ".." become "_", so no component names the current or parent folder. The
    /// cleaned pieces are joined with the platform separator. For example, "a:b/../c" gives a_b, _
    /// and c. Backslashes inside names also split components.
    /// </summary>
    private static string SanitiseRelative(string rel)
    {
        if (string.IsNullOrEmpty(rel)) return string.Empty;
        // NFC-normalise first so combining characters stay together.
        rel = rel.Normalize(System.Text.NormalizationForm.FormC);
        // Forward-slash → platform separator handling.
        rel = rel.Replace('\\', '/').TrimStart('/');
        string[] parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            if (p == "." || p == "..") p = "_";
            string cleaned = new string(p.Select(c => Array.IndexOf(InvalidChars, c) >= 0 || char.IsControl(c) || c == '\uFFFD' ? '_' : c).ToArray());
            if (string.IsNullOrEmpty(cleaned)) cleaned = "_";
            if (i > 0) sb.Append(Path.DirectorySeparatorChar);
            sb.Append(cleaned);
        }
        return sb.ToString();
    }
}

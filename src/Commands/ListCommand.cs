/*
 * Lists all records of an image, or the first Limit of them, as a table, CSV or JSON, to the
 * console or to OutPath. Run opens the image and builds full paths that line up index for index
 * with the records. It hands both to one writer, and the image is closed in the finally block.
 * JSON goes through a Utf8JsonWriter on a raw stream, while the other formats share a TextWriter.
 */
using System.Text;
using FexViewer.Models;

namespace FexViewer.Commands;

internal sealed class ListCommandArgs
{
    public required string ImageArg { get; init; }
    public string? PasswordsFile { get; init; }
    public string Format { get; init; } = "table";
    public string? OutPath { get; init; }
    /// <summary>
    /// Zero or less means all records.
    /// </summary>
    public int Limit { get; init; }
}

internal static class ListCommand
{
    public static int Run(ListCommandArgs args)
    {
        var (imagePath, passwordsJson) = CommonOpen.Resolve(args.ImageArg, args.PasswordsFile);
        int imageId = FexApi.OpenImageWithOptions(imagePath, passwordsJson);
        try
        {
            List<FileRecord> records = FexApi.GetFileList(imageId);
            string[] paths = PathBuilder.BuildFullPaths(records);

            int total = records.Count;
            // Limit 50 on 1000 records lists 50, while Limit 0 or 5000 lists all 1000.
            int count = args.Limit > 0 ? Math.Min(args.Limit, total) : total;

            // JSON is always streamed to avoid loading the whole list into a
            // string in memory (a 1.7 M-row image would explode).
            switch (args.Format.ToLowerInvariant())
            {
                case "json":
                    WriteJsonStreaming(args.OutPath, records, paths, count);
                    break;
                default:
                    // Any format other than json or csv, including an unknown one, is written as
                    // the table.
                    TextWriter w = string.IsNullOrWhiteSpace(args.OutPath)
                        ? Console.Out
                        : new StreamWriter(args.OutPath, append: false, Encoding.UTF8);
                    using (w)
                    {
                        if (args.Format.Equals("csv", StringComparison.OrdinalIgnoreCase))
                            WriteCsv(w, records, paths, count);
                        else
                            WriteTable(w, records, paths, count, total);
                    }
                    break;
            }
            return 0;
        }
        finally
        {
            FexApi.CloseImage(imageId);
        }
    }

    /// <summary>
    /// The separator length comes from a literal copy of the header, so the two must change
    /// together. Folders show &lt;DIR&gt; instead of a size, and sizes longer than 14 characters
    /// are cut. Status shows only the interesting flags, cut by Trunc to 21 characters.
    /// </summary>
    private static void WriteTable(TextWriter w, IReadOnlyList<FileRecord> recs, string[] paths, int count, int total)
    {
        w.WriteLine($"{"Idx", -3} | {"Size", -14} | {"Modified (UTC)", -20} | {"Accessed (UTC)", -20} | {"Created (UTC)", -20} | {"Status", -21} | Path");
        w.WriteLine(new string('-', "Idx | Size           | Modified (UTC)       | Accessed (UTC)       | Created (UTC)        | Status                | Path".Length));
        for (int i = 0; i < count; i++)
        {
            var r = recs[i];
            string size = r.IsFolder ? "<DIR>" : r.LogicalSize.ToString("N0");
            if (size.Length > 14) size = size.Substring(0, 14);
            w.WriteLine($"{i, -3} | {size, -14} | {FormatTime(r.ModifiedDate), -20} | {FormatTime(r.AccessedDate), -20} | {FormatTime(r.CreatedDate), -20} | {Trunc(StatusFlags.DecodeInteresting(r.Status), 21), -21} | {paths[i]}");
        }
        w.WriteLine();
        w.WriteLine($"Showing {count} of {total} records.");
    }

    private static void WriteJsonStreaming(string? outPath, IReadOnlyList<FileRecord> recs, string[] paths, int count)
    {
        // Write the array incrementally with a UTF8 JSON writer.
        // Avoids materialising the full JSON string in memory.
        using var stream = string.IsNullOrWhiteSpace(outPath)
            ? Console.OpenStandardOutput()
            : new FileStream(outPath, FileMode.Create, FileAccess.Write);
        using var w = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true });
        w.WriteStartArray();
        for (int i = 0; i < count; i++)
        {
            var r = recs[i];
            w.WriteStartObject();
            w.WriteNumber("index", i);
            w.WriteString("fullPath", paths[i]);
            w.WriteString("fileName", r.FileName);
            w.WriteNumber("fileBatesId", r.FileBatesId);
            w.WriteNumber("parentBatesId", r.ParentBatesId);
            w.WriteNumber("parentIndex", r.ParentIndex);
            w.WriteNumber("logicalSize", r.LogicalSize);
            w.WriteNumber("physicalSize", r.PhysicalSize);
            // Each record carries both the raw status number and every decoded flag name, while
            // the table shows only the interesting ones.
            w.WriteNumber("status", r.Status);
            w.WritePropertyName("statusFlags");
            w.WriteStartArray();
            foreach (var f in StatusFlags.Decode(r.Status)) w.WriteStringValue(f);
            w.WriteEndArray();
            w.WriteBoolean("isDeleted", r.IsDeleted);
            w.WriteBoolean("isFolder", r.IsFolder);
            // Dates use the round-trip "o" format. A missing date is written as an explicit null,
            // so every object has the same keys.
            if (r.CreatedDate is { } c) w.WriteString("createdDateUtc", c.ToString("o")); else w.WriteNull("createdDateUtc");
            if (r.ModifiedDate is { } m) w.WriteString("modifiedDateUtc", m.ToString("o")); else w.WriteNull("modifiedDateUtc");
            if (r.AccessedDate is { } a) w.WriteString("accessedDateUtc", a.ToString("o")); else w.WriteNull("accessedDateUtc");
            w.WriteEndObject();
            // Periodic flush to free buffered memory on very large runs.
            if ((i & 0xFFFF) == 0xFFFF) w.Flush();
        }
        // The mask test above fires at i = 65535, 131071 and so on, once per 65536 records. The
        // final Flush writes whatever remains.
        w.WriteEndArray();
        w.Flush();
    }

    /// <summary>
    /// Status flags are joined with '|', so they stay one field. Paths and names are quoted by
    /// CsvQuote only when needed.
    /// </summary>
    private static void WriteCsv(TextWriter w, IReadOnlyList<FileRecord> recs, string[] paths, int count)
    {
        w.WriteLine("Index,FullPath,FileName,FileBatesId,LogicalSize,Modified,Accessed,Created,Status,IsDeleted,IsFolder");
        for (int i = 0; i < count; i++)
        {
            var r = recs[i];
            w.WriteLine(string.Join(",",
                i,
                CsvQuote(paths[i]),
                CsvQuote(r.FileName),
                r.FileBatesId,
                r.LogicalSize,
                FormatTime(r.ModifiedDate),
                FormatTime(r.AccessedDate),
                FormatTime(r.CreatedDate),
                CsvQuote(StatusFlags.DecodeJoined(r.Status, "|")),
                r.IsDeleted,
                r.IsFolder));
        }
    }

    /// <summary>
    /// Drops fractional seconds. A null date gives an empty cell in both the table and the CSV.
    /// </summary>
    private static string FormatTime(DateTime? dt)
        => dt is null ? string.Empty : dt.Value.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Example: a 25-character string with max 21 keeps 20 characters plus '…', 21 in all. Shorter
    /// strings pass through unchanged.
    /// </summary>
    private static string Trunc(string s, int max)
        => s.Length > max ? s[..(max - 1)] + "…" : s;

    private static string CsvQuote(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n')) return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}

/*
 * Prints an image's metadata in one of four forms. The "raw" format prints the SDK's own info
 * string and skips ImageMetadata. After ImageMetadata is fetched, "json", "csv" and "table" are
 * matched ignoring case, and any other value falls through to the table. Run returns 0 whenever no
 * exception escapes.
 */
namespace FexViewer.Commands;

internal static class InfoCommand
{
    public static int Run(string imageArg, string? passwordsFileArg, string format = "table")
    {
        var (imagePath, passwordsJson) = CommonOpen.Resolve(imageArg, passwordsFileArg);

        if (string.Equals(format, "raw", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine(FexApi.GetImageInfoRaw(imagePath, passwordsJson));
            return 0;
        }

        ImageMetadata meta = FexApi.GetImageMetadata(imagePath, passwordsJson);
        switch (format.ToLowerInvariant())
        {
            case "json":
                WriteJson(meta, imagePath);
                break;
            case "csv":
                WriteCsv(meta, imagePath);
                break;
            case "table":
            default:
                WriteTable(meta, imagePath);
                break;
        }
        return 0;
    }

    /// <summary>
    /// The Device and Segments lines appear only when they have a value. The Hashes and Acquisition
    /// blocks appear only when at least one of their fields is non-blank. Filename falls back to
    /// the resolved image path.
    /// </summary>
    private static void WriteTable(ImageMetadata meta, string imagePath)
    {
        Console.WriteLine($"Image:     {meta.Filename ?? imagePath}");
        Console.WriteLine($"Type:      {meta.ImageType}");
        if (!string.IsNullOrWhiteSpace(meta.DeviceDescription))
            Console.WriteLine($"Device:    {meta.DeviceDescription}");
        Console.WriteLine($"Size:      {meta.FormatSize()} ({meta.DeviceSize:N0} bytes)");
        if (meta.SegmentCount > 0)
            Console.WriteLine($"Segments:  {meta.SegmentCount}");
        Console.WriteLine($"Logical:   {(meta.IsLogical ? "Yes" : "No")}");

        if (!string.IsNullOrWhiteSpace(meta.MD5) || !string.IsNullOrWhiteSpace(meta.SHA1))
        {
            Console.WriteLine();
            Console.WriteLine("Hashes:");
            if (!string.IsNullOrWhiteSpace(meta.MD5))  Console.WriteLine($"  MD5:    {meta.MD5}");
            if (!string.IsNullOrWhiteSpace(meta.SHA1)) Console.WriteLine($"  SHA1:   {meta.SHA1}");
        }

        if (!string.IsNullOrWhiteSpace(meta.Acquisition)
            || !string.IsNullOrWhiteSpace(meta.CaseName)
            || !string.IsNullOrWhiteSpace(meta.EvidenceNumber)
            || !string.IsNullOrWhiteSpace(meta.Examiner))
        {
            Console.WriteLine();
            Console.WriteLine("Acquisition:");
            if (!string.IsNullOrWhiteSpace(meta.Acquisition))     Console.WriteLine($"  Tool:     {meta.Acquisition}");
            if (!string.IsNullOrWhiteSpace(meta.CaseName))        Console.WriteLine($"  Case:     {meta.CaseName}");
            if (!string.IsNullOrWhiteSpace(meta.EvidenceNumber))  Console.WriteLine($"  Evidence: {meta.EvidenceNumber}");
            if (!string.IsNullOrWhiteSpace(meta.Examiner))        Console.WriteLine($"  Examiner: {meta.Examiner}");
        }

    }

    /// <summary>
    /// Property names follow the member names except image and size. DeviceName and
    /// DeviceDescription both appear here, while the table shows only DeviceDescription and the CSV
    /// only DeviceName.
    /// </summary>
    private static void WriteJson(ImageMetadata meta, string imagePath)
    {
        var obj = new
        {
            image = meta.Filename ?? imagePath,
            meta.ImageType,
            meta.DeviceName,
            meta.DeviceDescription,
            meta.DeviceSize,
            size = meta.FormatSize(),
            meta.SegmentCount,
            meta.IsLogical,
            meta.MD5,
            meta.SHA1,
            meta.Acquisition,
            meta.CaseName,
            meta.EvidenceNumber,
            meta.Examiner,
        };
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(obj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Writes one header row and one data row with the same twelve columns in the same order.
    /// Numbers and booleans come from ToString, so IsLogical appears as True or False.
    /// </summary>
    private static void WriteCsv(ImageMetadata meta, string imagePath)
    {
        Console.WriteLine("Image,ImageType,DeviceName,DeviceSize,SegmentCount,IsLogical,MD5,SHA1,Acquisition,CaseName,EvidenceNumber,Examiner");
        Console.WriteLine(string.Join(",",
            CsvQuote(meta.Filename ?? imagePath),
            CsvQuote(meta.ImageType),
            CsvQuote(meta.DeviceName),
            meta.DeviceSize.ToString(),
            meta.SegmentCount.ToString(),
            meta.IsLogical.ToString(),
            CsvQuote(meta.MD5),
            CsvQuote(meta.SHA1),
            CsvQuote(meta.Acquisition),
            CsvQuote(meta.CaseName),
            CsvQuote(meta.EvidenceNumber),
            CsvQuote(meta.Examiner)));
    }

    /// <summary>
    /// A field with a comma, quote or newline is wrapped in quotes, with inner quotes doubled: He
    /// said "hi", ok becomes "He said ""hi"", ok". Null and empty both give an empty field.
    /// </summary>
    private static string CsvQuote(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n')) return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}

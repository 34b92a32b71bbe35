using System.Text.Json;
using Xunit;

namespace FexViewer.Tests;

/// <summary>
/// One test a job, through the program's start, FexApi and the FEX.Core.dll stand-in.
/// </summary>
[Collection("Image")]
public sealed class CommandTests(ImageFixture image)
{
    [Fact]
    public void Info_EachFormatCarriesTheTypeAndSize()
    {
        var table = ImageFixture.Run("info", "--image", image.ImagePath);
        Assert.Equal(0, table.Code);
        Assert.Contains("Type:      raw", table.Out);
        // mkfs.vfat was given 4096 KiB, which is 4194304 bytes and shows as "4 MiB".
        Assert.Contains("Size:      4 MiB", table.Out);

        var json = JsonDocument.Parse(ImageFixture.Run("info", "--image", image.ImagePath, "--format", "json").Out).RootElement;
        Assert.Equal("raw", json.GetProperty("ImageType").GetString());
        Assert.Equal(4194304, json.GetProperty("DeviceSize").GetInt64());

        string csv = ImageFixture.Run("info", "--image", image.ImagePath, "--format", "csv").Out;
        // Pins the CSV column order around the type and size, so moving a column breaks this.
        Assert.Contains(",raw,,4194304,1,False,", csv);

        var raw = JsonDocument.Parse(ImageFixture.Run("info", "--image", image.ImagePath, "--format", "raw").Out).RootElement;
        Assert.Equal("raw", raw.GetProperty("ImageType").GetString());
        Assert.Equal(4194304, raw.GetProperty("DeviceSize").GetInt64());
    }

    [Fact]
    public void List_ShowsFullPathsAndTheDeletedEntry()
    {
        var table = ImageFixture.Run("list", "--image", image.ImagePath);
        Assert.Equal(0, table.Code);
        Assert.Contains("| /Docs/Sub/b.txt", table.Out);
        // FAT overwrites the first character of a deleted entry's name, so only "one.txt" after it
        // is matched.
        Assert.Matches(@"\| Deleted,File +\| /Docs/.one\.txt", table.Out);
        Assert.Matches(@"\| File,System +\| /\$MBR", table.Out);

        string csv = ImageFixture.Run("list", "--image", image.ImagePath, "--format", "csv").Out;
        Assert.Contains("/Docs/a.txt,a.txt,", csv);
        Assert.Matches(@"/Docs/.one\.txt,.*,Deleted\|File,True,False", csv);

        // NewFolder only makes a name, and the ".json" suffix turns it into an output file path.
        string outFile = image.NewFolder() + ".json";
        // With --limit 6 the kept entries must still hold the deleted file, a.txt and $MBR, so
        // this rests on the order the SDK lists records in.
        var json = ImageFixture.Run("list", "--image", image.ImagePath, "--format", "json", "--out", outFile, "--limit", "6");
        Assert.Equal(0, json.Code);
        var entries = JsonDocument.Parse(File.ReadAllText(outFile)).RootElement.EnumerateArray().ToList();
        Assert.Equal(6, entries.Count);
        var deleted = Assert.Single(entries, e => e.GetProperty("isDeleted").GetBoolean());
        Assert.Matches("^/Docs/.one.txt$", deleted.GetProperty("fullPath").GetString());
        var a = Assert.Single(entries, e => e.GetProperty("fullPath").GetString() == "/Docs/a.txt");
        // The fixture's time is on an even second because FAT keeps modified times in two-second
        // steps. It comes back as UTC with seven fractional digits.
        Assert.Equal("2024-05-06T07:08:10.0000000Z", a.GetProperty("modifiedDateUtc").GetString());
        var mbr = Assert.Single(entries, e => e.GetProperty("fullPath").GetString() == "/$MBR");
        // $MBR carries no modified time, so its date is null rather than the FILETIME epoch.
        Assert.Equal(JsonValueKind.Null, mbr.GetProperty("modifiedDateUtc").ValueKind);
    }

    [Fact]
    public void Extract_FolderWritesContentAndModifiedTimes()
    {
        string outDir = image.NewFolder();
        var result = ImageFixture.Run("extract", "--image", image.ImagePath, "--path", "/Docs", "--out", outDir);

        Assert.Equal(0, result.Code);
        Assert.Equal("hello world\n", File.ReadAllText(Path.Combine(outDir, "a.txt")));
        Assert.Equal("nested content\n", File.ReadAllText(Path.Combine(outDir, "Sub", "b.txt")));
        Assert.Equal(ImageFixture.SourceModified, File.GetLastWriteTimeUtc(Path.Combine(outDir, "a.txt")));
        Assert.Equal(ImageFixture.SourceModified, File.GetLastWriteTimeUtc(Path.Combine(outDir, "Sub", "b.txt")));
        // A deleted file is extracted by default. Its first letter is unknown, hence the wildcard.
        string deleted = Assert.Single(Directory.GetFiles(outDir, "?one.txt"));
        Assert.Equal("to be deleted\n", File.ReadAllText(deleted));
    }

    [Fact]
    public void Extract_SingleFileSkipDeletedAndDryRun()
    {
        string single = image.NewFolder();
        Assert.Equal(0, ImageFixture.Run("extract", "--image", image.ImagePath, "--path", "Docs/Sub/b.txt", "--out", single).Code);
        // A path without a leading slash still matches, and a single file lands directly in the
        // output folder with no parent folders.
        Assert.Equal(["b.txt"], Directory.GetFileSystemEntries(single).Select(Path.GetFileName));

        string skipped = image.NewFolder();
        Assert.Equal(0, ImageFixture.Run("extract", "--image", image.ImagePath, "--path", "/Docs", "--out", skipped, "--skip-deleted").Code);
        Assert.True(File.Exists(Path.Combine(skipped, "a.txt")));
        Assert.Empty(Directory.GetFiles(skipped, "?one.txt"));

        string dry = image.NewFolder();
        var result = ImageFixture.Run("extract", "--image", image.ImagePath, "--path", "/Docs", "--out", dry, "--dry-run");
        Assert.Equal(0, result.Code);
        Assert.Contains("[FILE] /Docs/Sub/b.txt", result.Out);
        // A dry run only prints and does not even create the output folder.
        Assert.False(Directory.Exists(dry));
    }

    [Fact]
    public void Extract_PathThatMatchesNothingSuggestsPaths()
    {
        var result = ImageFixture.Run("extract", "--image", image.ImagePath, "--path", "/Missing/a.txt", "--out", image.NewFolder());

        Assert.Equal(1, result.Code);
        Assert.Contains("No matching entries for path '/Missing/a.txt'.", result.Err);
        Assert.Contains("Did you mean one of these?", result.Err);
        Assert.Contains("  /Docs/a.txt", result.Err);
    }

    [Fact]
    public void Manifest_NamesTheImageAndItsPasswords()
    {
        string folder = Directory.CreateDirectory(image.NewFolder()).FullName;
        string manifest = Path.Combine(folder, "case.json");
        // Only the first image is opened, so "disk.img" need not exist. The image is named
        // relative to the manifest's folder.
        File.WriteAllText(manifest, $$"""{"images": ["{{Path.GetRelativePath(folder, image.ImagePath)}}", "disk.img"], "passwords": ["secret"]}""");
        string passwordsFile = Path.Combine(folder, "passwords.json");
        File.WriteAllText(passwordsFile, """{"passwords": ["other"]}""");

        var list = ImageFixture.Run("list", "--image", manifest, "--passwords", passwordsFile);
        Assert.Equal(0, list.Code);
        Assert.Contains("| /Docs/a.txt", list.Out);

        var (imagePath, passwordsJson) = Commands.CommonOpen.Resolve(manifest, null);
        Assert.Equal(image.ImagePath, imagePath);
        Assert.Equal("""{"passwords":["secret"]}""", passwordsJson);
        // A --passwords file that has passwords replaces the manifest's list.
        Assert.Equal("""{"passwords":["other"]}""", Commands.CommonOpen.Resolve(manifest, passwordsFile).PasswordsJson);
    }
}

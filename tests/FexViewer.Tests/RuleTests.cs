using FexViewer.Commands;
using FexViewer.Models;
using Xunit;

namespace FexViewer.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
[Collection("Image")]
public sealed class RuleTests(ImageFixture image)
{
    [Fact]
    public void PathBuilder_FollowsTheParentChainInAnyOrder()
    {
        // A child comes before its parent and grandparent, so paths must follow the chain rather
        // than list order.
        FileRecord[] records =
        [
            new() { FileName = "c.txt", ParentIndex = 2 },
            new() { FileName = "a", ParentIndex = -1 },
            new() { FileName = "b", ParentIndex = 1 },
            new() { FileName = "top.txt", ParentIndex = -1 },
        ];

        Assert.Equal(["/a/b/c.txt", "/a", "/a/b", "/top.txt"], PathBuilder.BuildFullPaths(records));
    }

    [Fact]
    public void StatusFlags_DecodeEveryListedBitInTableOrder()
    {
        // 0x1000_0000 is not in the table and must be ignored.
        ulong status = StatusFlags.FILESTATUS_FILE | StatusFlags.FILESTATUS_ALLOCATED | StatusFlags.FILESTATUS_DELETED | 0x1000_0000;

        Assert.Equal(["Allocated", "Deleted", "File"], StatusFlags.Decode(status));
        Assert.Equal("Allocated|Deleted|File", StatusFlags.DecodeJoined(status, "|"));
        // Allocated is dropped here while Deleted and File are kept.
        Assert.Equal("Deleted,File", StatusFlags.DecodeInteresting(status));
        Assert.Empty(StatusFlags.Decode(0));
    }

    [Fact]
    public void Open_MissingImageOrNoImageFails()
    {
        string missing = Path.Combine(image.Folder, "missing.img");
        // A missing file fails in Resolve, before the SDK is called.
        Assert.Throws<FileNotFoundException>(() => CommonOpen.Resolve(missing, null));

        string text = Path.Combine(image.Folder, "notes.txt");
        File.WriteAllText(text, "not a disk image");
        // A file the SDK cannot open surfaces the SDK's result code and the failing call's name.
        var ex = Assert.Throws<FexCoreException>(() => FexApi.OpenImageWithOptions(text, null));
        Assert.Equal(NativeMethods.RESULT_IMAGENOTSUPPORTED, ex.ErrorCode);
        Assert.Contains("OpenImage", ex.Message);
    }

    [Fact]
    public void PasswordsFileWithoutPasswords_LeavesTheManifestsInForce()
    {
        string folder = Directory.CreateDirectory(image.NewFolder()).FullName;
        string manifest = Path.Combine(folder, "case.json");
        File.WriteAllText(manifest, $$"""{"images": ["{{image.ImagePath}}"], "passwords": ["secret"]}""");
        string empty = Path.Combine(folder, "empty.json");
        File.WriteAllText(empty, """{"passwords": []}""");

        // An empty passwords list in the file does not override the manifest's passwords.
        Assert.Equal("""{"passwords":["secret"]}""", CommonOpen.Resolve(manifest, empty).PasswordsJson);
    }

    [Fact]
    public void Program_PrintsUsageOrOneErrorLine()
    {
        // Both a missing command and an unknown one print usage.
        foreach (string[] args in new[] { Array.Empty<string>(), ["show"] })
        {
            var usage = ImageFixture.Run(args);
            Assert.NotEqual(0, usage.Code);
            Assert.StartsWith("Usage: FexViewer <command> [options]", usage.Err);
        }

        var error = ImageFixture.Run("extract", "--image", image.ImagePath, "--path", "/Docs");
        Assert.Equal(1, error.Code);
        // All of stderr is one line, and it names --out.
        Assert.Matches(@"^Error: [^\n]*--out[^\n]*\n$", error.Err);
    }
}

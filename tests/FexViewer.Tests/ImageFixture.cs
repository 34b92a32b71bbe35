using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FexViewer.Tests;

/// <summary>
/// A FAT image made with mkfs.vfat and mtools: /Docs, /Docs/Sub, /Docs/a.txt, /Docs/Sub/b.txt and
/// /Docs/gone.txt, which is deleted.
/// </summary>
public sealed class ImageFixture : IDisposable
{
    /// <summary>
    /// On an even second, since FAT stores modified times in two-second steps and an odd second
    /// would not come back unchanged.
    /// </summary>
    public static readonly DateTime SourceModified = new(2024, 5, 6, 7, 8, 10, DateTimeKind.Utc);

    public string Folder { get; } = Directory.CreateTempSubdirectory("fexviewer-").FullName;
    public string ImagePath => Path.Combine(Folder, "disk.img");

    public ImageFixture()
    {
        string source = Directory.CreateDirectory(Path.Combine(Folder, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "hello world\n");
        File.WriteAllText(Path.Combine(source, "b.txt"), "nested content\n");
        File.WriteAllText(Path.Combine(source, "gone.txt"), "to be deleted\n");
        // Set before copying because mcopy -m keeps the source's modification time.
        foreach (string f in Directory.GetFiles(source)) File.SetLastWriteTimeUtc(f, SourceModified);

        // -C creates the image file. The count is in KiB, giving the 4 MiB image the info test
        // expects.
        Exec("mkfs.vfat", "-C", ImagePath, "4096");
        Exec("mmd", "-i", ImagePath, "::/Docs", "::/Docs/Sub");
        Exec("mcopy", "-m", "-i", ImagePath, Path.Combine(source, "a.txt"), Path.Combine(source, "gone.txt"), "::/Docs/");
        Exec("mcopy", "-m", "-i", ImagePath, Path.Combine(source, "b.txt"), "::/Docs/Sub/");
        // Deleted after copying, so the entry stays in the directory marked deleted, with the
        // content the extract test reads back.
        Exec("mdel", "-i", ImagePath, "::/Docs/gone.txt");
    }

    /// <summary>
    /// Only a name; nothing is created here.
    /// </summary>
    public string NewFolder() => Path.Combine(Folder, Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs the program's start with these arguments and returns its exit code and what it printed.
    /// </summary>
    public static (int Code, string Out, string Err) Run(params string[] args)
    {
        // Console output is process-wide, which is why the assembly turns off test
        // parallelization.
        TextWriter oldOut = Console.Out, oldErr = Console.Error;
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            int code = Program.Main(args);
            return (code, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    private static void Exec(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // stderr is read to the end before waiting, so a full error pipe cannot stall the tool.
        string err = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {err}");
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}

/// <summary>
/// Both test classes share this one fixture, so the image is built once per run.
/// </summary>
[CollectionDefinition("Image")]
public sealed class ImageCollection : ICollectionFixture<ImageFixture>;

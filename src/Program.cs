using FexViewer.Commands;

namespace FexViewer;

internal static class Program
{
    private const string Usage = """
        Usage: FexViewer <command> [options]

          info    --image <image|manifest.json> [--passwords <file.json>] [--format table|json|csv|raw]
          list    --image <image|manifest.json> [--passwords <file.json>] [--format table|csv|json] [--out <file>] [--limit <n>]
          extract --image <image|manifest.json> [--passwords <file.json>] --path <path in image> --out <folder> [--skip-deleted] [--dry-run]
        """;

    /// <summary>
    /// Options that stand alone; every other option takes the argument after it as its value.
    /// </summary>
    private static readonly string[] Switches = ["--skip-deleted", "--dry-run"];

    private static readonly string[] ValueOptions = ["--image", "--passwords", "--format", "--out", "--limit", "--path"];

    public static int Main(string[] args)
    {
        // The command name is case-insensitive; options are not, because the dictionary compares
        // ordinally.
        string? command = args.Length > 0 ? args[0].ToLowerInvariant() : null;
        if (command is not ("info" or "list" or "extract"))
        {
            Console.Error.WriteLine(Usage);
            // Exit 2 means a missing or unknown command and 1 means any error below. Otherwise the
            // command's own result is returned.
            return 2;
        }

        try
        {
            // args[0] is the command, so only the rest are parsed as options.
            var options = ParseOptions(args[1..]);
            string image = options.GetValueOrDefault("--image") ?? throw new ArgumentException("--image is required");
            string? passwords = options.GetValueOrDefault("--passwords");
            // A non-numeric --limit throws from int.Parse and ends as exit 1. With no --limit the
            // value is 0.
            return command switch
            {
                "info" => InfoCommand.Run(image, passwords, options.GetValueOrDefault("--format") ?? "table"),
                "list" => ListCommand.Run(new ListCommandArgs
                {
                    ImageArg = image,
                    PasswordsFile = passwords,
                    Format = options.GetValueOrDefault("--format") ?? "table",
                    OutPath = options.GetValueOrDefault("--out"),
                    Limit = options.TryGetValue("--limit", out var limit) ? int.Parse(limit) : 0,
                }),
                _ => ExtractCommand.Run(new ExtractCommandArgs
                {
                    ImageArg = image,
                    PasswordsFile = passwords,
                    TargetPath = options.GetValueOrDefault("--path") ?? string.Empty,
                    OutputDir = options.GetValueOrDefault("--out") ?? string.Empty,
                    SkipDeleted = options.ContainsKey("--skip-deleted"),
                    DryRun = options.ContainsKey("--dry-run"),
                }),
            };
        }
        catch (Exception ex)
        {
            // Tests expect exactly one "Error:" line here.
            Console.Error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        // A repeated option keeps its last value. The word after a value option is taken as it
        // stands, so "--out --dry-run" makes "--dry-run" the output folder.
        for (int i = 0; i < args.Length; i++)
        {
            string name = args[i];
            // Switches get an empty value, since the commands only ask whether they are present.
            if (Switches.Contains(name)) options[name] = string.Empty;
            else if (!ValueOptions.Contains(name)) throw new ArgumentException($"Unknown option '{name}'");
            else if (i + 1 < args.Length) options[name] = args[++i];
            else throw new ArgumentException($"{name} needs a value");
        }
        return options;
    }
}

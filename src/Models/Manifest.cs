using System.Text.Json;
using System.Text.Json.Serialization;

namespace FexViewer.Models;

/// <summary>
/// A manifest names an image's files and its passwords:
/// {"images": ["evidence.E01", ...], "passwords": ["..."]}. A --passwords file has the same shape.
/// </summary>
internal sealed class Manifest
{
    /// <summary>
    /// Paths relative to the manifest's folder; the first is the primary image.
    /// </summary>
    [JsonPropertyName("images")]
    public List<string> Images { get; init; } = [];

    [JsonPropertyName("passwords")]
    public List<string> Passwords { get; init; } = [];

    private string _folder = string.Empty;

    public static Manifest Load(string path)
    {
        string fullPath = Path.GetFullPath(path);
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(fullPath))
            ?? throw new InvalidDataException($"Manifest is empty: {path}");
        manifest._folder = Path.GetDirectoryName(fullPath) ?? string.Empty;
        return manifest;
    }

    public string GetPrimaryImagePath()
    {
        if (Images.Count == 0) throw new InvalidDataException("Manifest names no image.");
        return Path.GetFullPath(Path.Combine(_folder, Images[0]));
    }
}

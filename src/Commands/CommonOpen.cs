/*
 * Turns the command-line image argument and an optional passwords file into the image path and
 * passwords JSON that the commands pass to the SDK. A .json argument is read as a manifest that
 * names the primary image. Any other argument must be an existing file.
 */
using System.Text.Json;
using FexViewer.Models;

namespace FexViewer.Commands;

internal static class CommonOpen
{
    /// <summary>
    /// Resolves the image path and passwords JSON for an fex SDK call.
    /// Loads the manifest if needed.
    /// </summary>
    public static (string ImagePath, string? PasswordsJson) Resolve(string imageArg, string? passwordsFileArg)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageArg);

        Manifest? manifest = null;
        string imagePath;
        if (Path.GetExtension(imageArg).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            manifest = Manifest.Load(imageArg);
            imagePath = manifest.GetPrimaryImagePath();
        }
        else
        {
            imagePath = Path.GetFullPath(imageArg);
            if (!File.Exists(imagePath))
                throw new FileNotFoundException($"Image not found: {imageArg}", imagePath);
        }

        var passwords = manifest?.Passwords;
        if (!string.IsNullOrWhiteSpace(passwordsFileArg))
        {
            var loaded = Manifest.Load(passwordsFileArg);
            // A non-empty password list from the passwords file replaces the manifest's list, and
            // an empty one leaves it in place. With no passwords at all the JSON stays null rather
            // than becoming an empty list.
            if (loaded.Passwords is { Count: > 0 }) passwords = loaded.Passwords;
        }

        string? passwordsJson = null;
        if (passwords is { Count: > 0 })
            passwordsJson = JsonSerializer.Serialize(new { passwords });

        return (imagePath, passwordsJson);
    }
}
